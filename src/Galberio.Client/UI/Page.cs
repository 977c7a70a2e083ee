using UnityEngine;

namespace Galberio.Client.UI;

/// <summary>
/// One page the handheld device can show.
/// </summary>
public abstract class Page : MonoBehaviour
{
    private Palmare _device;

    /// <summary>The page's name, shown upper-case in the device's header.</summary>
    public abstract string Title { get; }

    /// <summary>A line of context for the face controls, or none when B simply goes back.</summary>
    public virtual string Note => null;

    /// <summary>Whether B leaves this page.</summary>
    public virtual bool CanGoBack => true;

    /// <summary>The device this page sits in, resolved once.</summary>
    protected Palmare Device
    {
        get
        {
            if (_device == null)
            {
                // Looked up lazily, since the page may be asked before or after the device's own
                // Awake.
                _device = GetComponentInParent<Palmare>(includeInactive: true);
            }
            return _device;
        }
    }

    /// <summary>Invoked when the device begins to show the page.</summary>
    public virtual void OnShown() { }

    /// <summary>Invoked when the device stops showing the page.</summary>
    public virtual void OnHidden() { }

    /// <summary>Whatever A means on this page.</summary>
    public virtual void OnAccept() { }
}
