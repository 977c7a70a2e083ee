/*
 * Runs the client scene as a text game driven from standard input. Main builds the scene, wakes
 * the loop, then starts a background reader that queues each input line. Each pass of the main
 * loop steps the game by the real time that has passed, presses or releases a held key, and prints
 * the scene's description when its text differs from the last one printed. A new command is taken
 * only after any pending wait or held key has finished, and Run dispatches it. WritePng encodes a
 * texture as an RGBA PNG by hand, and Chunk and Crc frame and checksum each chunk.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using Galberio.Client;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Galberio.Play;

/// <summary>
/// The start: builds the scene, wakes it, and runs the player loop in real time, taking one
/// command a line from standard input and printing the screen whenever it changes.
/// GALBERIO_SERVER points the client at a server (host:port); GALBERIO_DATA is its data folder.
/// </summary>
public static class Program
{
    private const string Help = """
        comandi:
          type CAMPO TESTO    scrive in un campo (email, password, handle)
          enter CAMPO         Invio in un campo
          click TASTO         preme un tasto (il nome tra parentesi quadre)
          a | b               i tasti A e B del palmare
          hold TASTO [PASSI]  tiene premuto w a s d (o up down left right) per alcuni passi
          wait SECONDI        lascia andare il gioco
          show                stampa di nuovo lo schermo
          image FILE.png      scrive la mappa della zona in un'immagine
          quit                esce
        """;

    public static void Main()
    {
        // Only a non-empty value replaces Where.Server; an unset or empty variable leaves it as it
        // is.
        if (Environment.GetEnvironmentVariable("GALBERIO_SERVER") is { Length: > 0 } server) Where.Server = server;
        var scene = Scene.Build();
        Loop.Wake();
        Console.WriteLine(Help);

        // The reader thread adds lines and the loop takes them, with no lock of its own needed
        // between the two threads.
        var lines = new BlockingCollection<string>();
        // A background thread does not keep the process alive, so a ReadLine still blocked on
        // input does not stop the program from exiting after the loop ends.
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) is not null;) lines.Add(line);
            // After this call IsCompleted turns true once the queue is drained, and the loop then
            // stops without waiting for more input.
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        double last = 0;
        // Both values are deadlines in game time (Time.time): busyUntil is set by wait, and
        // nextPress spaces out the presses of a held key.
        float busyUntil = 0, nextPress = 0;
        KeyControl held = null;
        int steps = 0;
        string shown = null;
        for (bool running = true; running;)
        {
            // A held key goes down for one frame a step, a step's time apart, so N steps walk N cells.
            bool press = held is not null && Time.time >= nextPress;
            if (press) held.Set(true);
            double now = clock.Elapsed.TotalSeconds;
            // The first step covers the time since the stopwatch started, and each later step
            // covers the wall-clock time since the previous step, so game time follows real time.
            Loop.Step((float)(now - last));
            last = now;
            if (press)
            {
                // The key is released right after the step, so it counts as down for that single
                // frame only.
                held.Set(false);
                nextPress = Time.time + 0.14f;
                // For example, "hold w 3" presses at t, t+0.14 and t+0.28 and then drops the key;
                // a count of 0 or less still gives one press.
                if (--steps <= 0) held = null;
            }

            var screen = scene.Describe();
            // Screens are compared as strings, so an unchanged screen is not printed again; show
            // clears shown to force a reprint.
            if (screen != shown) Console.WriteLine("----\n" + (shown = screen));

            // Commands wait while a wait is running or a key is held, so the next command sees
            // their result.
            if (Time.time >= busyUntil && held is null)
            {
                // At most one command is run per pass.
                if (lines.TryTake(out var line)) running = Run(scene, line.Trim(), ref busyUntil, ref held, ref steps, ref shown);
                else if (lines.IsCompleted) running = false;
            }
            Thread.Sleep(15);
        }
        Loop.Reset();
    }

    private static bool Run(Scene scene, string line, ref float busyUntil, ref KeyControl held, ref int steps, ref string shown)
    {
        // Splitting into at most three words keeps the spaces inside typed text: "type email a b"
        // gives type, email and "a b".
        var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        try
        {
            switch (words[0].ToLowerInvariant())
            {
                case "quit": return false;
                case "type": scene.Type(words[1], words.Length > 2 ? words[2] : string.Empty); break;
                case "enter": Say(scene.Enter(words[1])); break;
                case "click": Say(scene.Click(words[1])); break;
                case "a": Say(scene.Click("A")); break;
                case "b": Say(scene.Click("B")); break;
                // The invariant culture makes "1.5" parse the same way in every locale.
                case "wait": busyUntil = Time.time + float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture); break;
                case "show": shown = null; break;
                case "hold":
                    // The step count defaults to 1 when no count is given.
                    steps = words.Length > 2 ? int.Parse(words[2]) : 1;
                    held = Key(words[1]);
                    break;
                case "image":
                    WritePng(scene.ZoneTexture, words[1]);
                    Console.WriteLine($"(mappa scritta in {Path.GetFullPath(words[1])})");
                    break;
                default: Console.WriteLine(Help); break;
            }
        }
        catch (Exception problem) when (problem is ArgumentException or IndexOutOfRangeException or FormatException or IOException)
        {
            // Missing words, bad numbers, unknown names or keys, and file errors are printed and
            // the loop goes on; any other exception ends the program.
            Console.WriteLine($"({problem.Message})");
        }
        return true;
    }

    private static void Say(bool done)
    {
        if (!done) Console.WriteLine("(non si puo' premere adesso)");
    }

    private static KeyControl Key(string name) => name.ToLowerInvariant() switch
    {
        "w" => Keyboard.current.wKey,
        "a" => Keyboard.current.aKey,
        "s" => Keyboard.current.sKey,
        "d" => Keyboard.current.dKey,
        "up" => Keyboard.current.upArrowKey,
        "down" => Keyboard.current.downArrowKey,
        "left" => Keyboard.current.leftArrowKey,
        "right" => Keyboard.current.rightArrowKey,
        _ => throw new ArgumentException($"nessun tasto {name}"),
    };

    /// <summary>An RGBA PNG of the texture, its top row first.</summary>
    public static void WritePng(Texture2D texture, string path)
    {
        // GetPixels32 lists rows bottom first, so the rows are walked from the last index down to
        // write the top row first.
        var pixels = texture.GetPixels32();
        using var raw = new MemoryStream();
        for (int y = texture.height - 1; y >= 0; y--)
        {
            // Each PNG scanline starts with its filter type, and 0 means the bytes are stored
            // unfiltered.
            raw.WriteByte(0);
            for (int x = 0; x < texture.width; x++)
            {
                var p = pixels[y * texture.width + x];
                raw.Write([p.r, p.g, p.b, p.a]);
            }
        }
        using var packed = new MemoryStream();
        // Closing the zlib stream at the end of this statement flushes its last block and checksum
        // before the data is read back.
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal)) raw.WriteTo(zlib);

        // The IHDR chunk holds width, height, bit depth 8 and colour type 6 (RGBA with 8 bits per
        // channel); the compression, filter and interlace bytes stay 0.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, texture.width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), texture.height);
        header[8] = 8;
        header[9] = 6;
        using var file = File.Create(path);
        // The fixed eight-byte PNG signature.
        file.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(file, "IHDR", header);
        Chunk(file, "IDAT", packed.ToArray());
        Chunk(file, "IEND", []);
    }

    private static void Chunk(Stream file, string type, byte[] data)
    {
        // The length field counts the data only, and the CRC covers the type and data but not the
        // length.
        var head = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        Encoding.ASCII.GetBytes(type, head.AsSpan(4));
        file.Write(head);
        file.Write(data);
        // The register starts at all ones and is inverted at the end, as PNG's CRC-32 requires.
        uint crc = 0xFFFFFFFF;
        foreach (var b in head[4..]) crc = Crc(crc, b);
        foreach (var b in data) crc = Crc(crc, b);
        var tail = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(tail, ~crc);
        file.Write(tail);
    }

    private static uint Crc(uint crc, byte b)
    {
        crc ^= b;
        // This is the bitwise CRC-32 step with the reflected polynomial, handling one bit per turn
        // without a lookup table.
        for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        return crc;
    }
}
