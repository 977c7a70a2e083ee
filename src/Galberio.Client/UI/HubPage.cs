using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Galberio.Client.UI;

/// <summary>
/// The base page: tiles that each open another page, and a button that signs the player out.
/// </summary>
public sealed class HubPage : Page
{
    /// <summary>The buttons that open the other pages.</summary>
    [SerializeField] private Button[] tiles;
    /// <summary>Which page each tile opens, told apart by index into <see cref="tiles"/>.</summary>
    [SerializeField] private Page[] goes;
    [SerializeField] private Button leave;
    [SerializeField] private Page door;

    /// <summary>The page's title.</summary>
    public override string Title => "Base";
    /// <summary>The signed-in player's handle.</summary>
    public override string Note => Signed.Handle;
    /// <summary>The base is the bottom of the stack.</summary>
    public override bool CanGoBack => false;

    private void Awake()
    {
        for (int i = 0; i < tiles.Length; i++)
        {
            // Tiles beyond the goes array, or with no page set, get no listener.
            if (i >= goes.Length || goes[i] == null)
            {
                continue;
            }
            // The page is copied into a local so each listener captures its own destination.
            Page destination = goes[i];
            tiles[i].onClick.AddListener(() => Device.Show(destination));
        }
        leave.onClick.AddListener(Leave);
    }

    private void Leave()
    {
        // The button stays disabled until sign-out finishes, so it cannot start twice.
        leave.interactable = false;
        StartCoroutine(SignOut());
    }

    private IEnumerator SignOut()
    {
        if (Signed.In)
        {
            yield return StartCoroutine(Accounts.LogOut(Signed.Token));
        }
        // The local session is ended even when not signed in, then the stack is reset to door.
        Signed.End();
        leave.interactable = true;
        Device.Root(door);
    }
}
