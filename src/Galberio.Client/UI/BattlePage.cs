using UnityEngine;
using Galberio.Client.Battle;

namespace Galberio.Client.UI;

/// <summary>
/// The ranked battle page. Showing it joins a battle and hiding it leaves; B is held back
/// while a battle is in play, and the device's header is hidden for its duration.
/// </summary>
public sealed class BattlePage : Page
{
    [SerializeField] private BattleClient client;

    private bool _playing;
    private bool _over;

    /// <summary>The page's title.</summary>
    public override string Title => "Classificata";
    /// <summary>Tells the player B leaves, except while a battle is in play.</summary>
    public override string Note => _playing && !_over ? null : "B per uscire";
    /// <summary>Held from the start of a battle until it is over.</summary>
    public override bool CanGoBack => !_playing || _over;

    private void Awake()
    {
        client.Joined += Started;
        client.Finished += Over;
    }

    private void OnDestroy()
    {
        client.Joined -= Started;
        client.Finished -= Over;
    }

    public override void OnShown()
    {
        // Flags are reset on every showing, so a second visit starts not playing.
        _playing = false;
        _over = false;
        Device.ShowHead(showing: true);
        client.Begin();
    }

    public override void OnHidden()
    {
        client.Leave();
        // The header is restored on leaving, even if the battle is still hiding it.
        Device.ShowHead(showing: true);
    }

    private void Started()
    {
        _playing = true;
        Device.ShowHead(showing: false);
        // Refresh re-dresses the device, so B greys out once a battle starts and returns once it
        // is over.
        Device.Refresh();
    }

    private void Over()
    {
        _over = true;
        Device.ShowHead(showing: true);
        Device.Refresh();
    }
}
