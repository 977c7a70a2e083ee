/*
 * Sets up each test's world. It resets the hand-stepped loop and installs a new keyboard. It
 * points Application.persistentDataPath at a new temporary folder and clears the signed-in state.
 * Then it either starts the game server on a free loopback port or points the client at a port
 * where nothing listens. Static helpers build a scene, step the loop until a condition holds, and
 * fill in the registration form. Loop, Where.Server, Signed and the data path are shared static
 * state, so parallel test runs are turned off.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Galberio.Client;
using Galberio.Play;
using Galberio.Server;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galberio.Tests;

/// <summary>A server stand-in on a free loopback port, a fresh data folder, and the loop stepped by hand.</summary>
public sealed class Harness : IDisposable
{
    /// <summary>
    /// This stays null when the Harness is built with server: false.
    /// </summary>
    private readonly WebApplication _server;
    public readonly string Data = Directory.CreateTempSubdirectory("galberio-").FullName;

    public Harness(bool server = true)
    {
        Loop.Reset();
        Keyboard.current = new Keyboard();
        Application.persistentDataPath = Data;
        Signed.End();
        if (server)
        {
            // Port 0 lets the operating system pick a free port. The Authority read from Urls
            // gives the real host and port.
            _server = GameServer.Build("http://127.0.0.1:0");
            // The call blocks until the server has started, so Urls already holds the bound port.
            System.Threading.Tasks.Task.Run(() => _server.StartAsync()).Wait();
            Where.Server = new Uri(_server.Urls.First()).Authority;
        }
        else Where.Server = DeadAddress();
    }

    public static string DeadAddress()
    {
        // The probe binds a free port and releases it at once, so nothing is listening there
        // afterwards.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"127.0.0.1:{port}";
    }

    /// <summary>Steps the loop, with a little real time for the network, until the condition holds.</summary>
    public static void Until(Func<bool> done, float delta = 0.05f, int seconds = 30)
    {
        var limit = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            // The assertion fails the test once the deadline passes.
            Assert.True(DateTime.UtcNow < limit, "timed out waiting");
            // Each pass advances the loop by delta and then sleeps 1 ms, which gives the real
            // network threads time to answer.
            Loop.Step(delta);
            Thread.Sleep(1);
        }
    }

    public static Scene Start()
    {
        var scene = Scene.Build();
        Loop.Wake();
        // A new start shows either the sign-in screen, or the hub when a stored session is
        // resumed.
        Until(() => scene.Shown("accesso") || scene.Shown("base"));
        return scene;
    }

    public static void Register(Scene scene, string email, string handle, string password = "password123")
    {
        // The mode is switched only when the label is not already the registration one, so calling
        // Register again does not flip the form back to sign-in.
        if (scene.Read("submit.label") != "Crea l'account") scene.Click("swap");
        scene.Type("email", email);
        scene.Type("handle", handle);
        scene.Type("password", password);
        Assert.True(scene.Click("submit"));
    }

    public void Dispose()
    {
        Loop.Reset();
        // The server is stopped only when it was started. Signed state is cleared for the next
        // test.
        if (_server is not null) System.Threading.Tasks.Task.Run(() => _server.StopAsync()).Wait();
        Signed.End();
        // An IOException from a file still in use is ignored, so cleanup cannot fail the test.
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}

/// <summary>An empty behaviour to run the client's coroutines on.</summary>
public sealed class Runner : MonoBehaviour { }
