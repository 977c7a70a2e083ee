/*
 * Builds the client's object tree in code and keeps its own index of it: every object by name and
 * every object's children in creation order. Handheld and World create the objects and hand each
 * component its serialized fields through Set, which writes fields by reflection and fails at once
 * on a name that does not exist. Build must finish before the scene is woken, because the
 * components read those fields. The public helpers then find objects by name to click, type,
 * submit and read them. Describe walks the recorded tree to render every visible text, plus the
 * zone map with the walker, as a block of plain text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Galberio.Client.Battle;
using Galberio.Client.UI;
using Galberio.Client.Zone;
using Galberio.Core.Content;
using Galberio.Core.Zones;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Galberio.Play;

/// <summary>
/// The client's scene, built in code as a scene file would hold it: the handheld with its pages,
/// and the zone with its hunt. Art is a blank placeholder. Serialized fields are set here, before
/// the loop wakes the scene.
/// </summary>
public sealed class Scene
{
    // ZoneScreen's view, in art pixels, and its scale: what turns the map's offset back into a cell.
    private const int ViewW = 288, ViewH = 192, Scale = 2, Tile = ZoneScreen.TileSize;

    /// <summary>
    /// Objects made without a parent, in creation order; Describe starts from these.
    /// </summary>
    private readonly List<GameObject> _roots = new();
    /// <summary>
    /// A later object with the same name replaces the earlier one here, which is why nested names
    /// carry their parent's prefix.
    /// </summary>
    private readonly Dictionary<string, GameObject> _byName = new();
    /// <summary>
    /// Every object made by Make has an entry, possibly empty, so Describe can index this without
    /// checking.
    /// </summary>
    private readonly Dictionary<GameObject, List<GameObject>> _children = new();

    public Palmare Device { get; private set; }
    public WildBattle Hunt { get; private set; }
    public ZoneScreen Zone { get; private set; }

    public static Scene Build()
    {
        // The handheld is built first, so its root comes before the world's root and is described
        // above it.
        var scene = new Scene();
        scene.Handheld();
        scene.World();
        return scene;
    }

    // ---- the handheld ----------------------------------------------------------------------

    private void Handheld()
    {
        var root = Make("palmare", null);
        var head = Make("head", root);
        var crumb = Text("crumb", head);
        var note = Text("note", head);
        var pane = Make("pane", root);

        var signIn = Make("accesso", pane).AddComponent<SignInPage>();
        var hub = Make("base", pane).AddComponent<HubPage>();
        var ranked = Make("classificata", pane).AddComponent<BattlePage>();

        Set(signIn, "email", Field("email", signIn.gameObject));
        Set(signIn, "password", Field("password", signIn.gameObject));
        var handleRow = Make("handleRow", signIn.gameObject);
        // The handle field sits inside handleRow, so deactivating the row also hides the field
        // from Shown and Describe.
        Set(signIn, "handle", Field("handle", handleRow));
        Set(signIn, "handleRow", handleRow);
        // Submit and swap start with empty labels, and the page gets the label components so it
        // can set their text.
        var submit = Button("submit", signIn.gameObject, "");
        Set(signIn, "submit", submit);
        Set(signIn, "submitLabel", submit.GetComponentInChildren<TextMeshProUGUI>());
        var swap = Button("swap", signIn.gameObject, "");
        Set(signIn, "swap", swap);
        Set(signIn, "swapLabel", swap.GetComponentInChildren<TextMeshProUGUI>());
        var message = Text("message", signIn.gameObject);
        Set(signIn, "message", message);
        // The sign-in page points forward to the hub, and the hub's door points back to the
        // sign-in page.
        Set(signIn, "next", hub);
        Set(signIn, "below", message.transform);
        // These offsets are boxed floats, and SetValue accepts them only if the target fields are
        // floats.
        Set(signIn, "belowWithName", -120f);
        Set(signIn, "belowWithoutName", -80f);

        Set(hub, "tiles", new[] { Button("tile.classificata", hub.gameObject, "Classificata") });
        Set(hub, "goes", new Page[] { ranked });
        Set(hub, "leave", Button("leave", hub.gameObject, "Esci"));
        Set(hub, "door", signIn);

        var client = ranked.gameObject.AddComponent<BattleClient>();
        // The battle client is built with autoStart off.
        Set(client, "autoStart", false);
        Set(client, "screen", Screen("battle", ranked.gameObject));
        Set(ranked, "client", client);

        Device = root.AddComponent<Palmare>();
        Set(Device, "pane", pane.transform);
        Set(Device, "head", head);
        Set(Device, "crumb", crumb);
        Set(Device, "note", note);
        Set(Device, "buttonA", Button("A", root, "A"));
        Set(Device, "buttonB", Button("B", root, "B"));
        Set(Device, "first", signIn);
    }

    // ---- the zone and its hunt ---------------------------------------------------------------

    private void World()
    {
        var world = Make("mondo", null);
        var zoneRoot = Make("zona", world);
        var map = Make("map", zoneRoot).AddComponent<RawImage>();
        var walker = Make("walker", zoneRoot).AddComponent<Image>();
        Hunt = Make("caccia", world).AddComponent<WildBattle>();
        // The hunt's screen is built under the world rather than under zoneRoot, so hiding
        // zoneRoot leaves that screen where it is.
        Set(Hunt, "screen", Screen("hunt", world));
        Set(Hunt, "zoneRoot", zoneRoot);

        Zone = zoneRoot.AddComponent<ZoneScreen>();
        Set(Zone, "map", map);
        Set(Zone, "mapRect", map.transform);
        Set(Zone, "hunt", Hunt);
        // CreateInstance gives empty assets, so the zone's art starts blank.
        Set(Zone, "art", ScriptableObject.CreateInstance<ZoneTileset>());
        Set(Zone, "player", walker);
        Set(Zone, "walker", ScriptableObject.CreateInstance<WalkerArt>());
    }

    /// <summary>A battle screen with its boxes, menus, four moves, switch, forfeit, seal, three slots and back.</summary>
    private BattleScreen Screen(string name, GameObject parent)
    {
        // Every child name starts with the screen's name, so the "battle" and "hunt" screens do
        // not overwrite each other in the name index.
        var screen = Make(name, parent).AddComponent<BattleScreen>();
        var go = screen.gameObject;
        Set(screen, "foeSprite", Make(name + ".foeSprite", go).AddComponent<Image>());
        Set(screen, "mineSprite", Make(name + ".mineSprite", go).AddComponent<Image>());
        Set(screen, "foeBox", Box(name + ".foe", go));
        Set(screen, "myBox", Box(name + ".mine", go));
        Set(screen, "message", Text(name + ".message", go));

        var menu = Make(name + ".menu", go);
        Set(screen, "menuPanel", menu);
        // This makes move1 to move4 under the menu and returns their label components through
        // moveLabels.
        Set(screen, "moveButtons", Buttons(name + ".move", menu, 4, out var moveLabels));
        Set(screen, "moveLabels", moveLabels);
        Set(screen, "switchButton", Button(name + ".switch", menu, "Cambia"));
        Set(screen, "forfeitButton", Button(name + ".forfeit", menu, ""));
        Set(screen, "sealButton", Button(name + ".seal", menu, "Sigillo"));

        var slots = Make(name + ".slots", go);
        Set(screen, "slotPanel", slots);
        Set(screen, "slotPrompt", Text(name + ".slotPrompt", slots));
        Set(screen, "slotButtons", Buttons(name + ".slot", slots, 3, out var slotLabels));
        Set(screen, "slotLabels", slotLabels);
        Set(screen, "slotBackButton", Button(name + ".back", slots, "Indietro"));
        Set(screen, "art", ScriptableObject.CreateInstance<CreatureArt>());
        return screen;
    }

    private CreatureBox Box(string name, GameObject parent)
    {
        // CreatureBox is created with new rather than added as a component, and only its fields
        // point into the tree.
        var box = new CreatureBox();
        var root = Make(name, parent);
        var fill = Make(name + ".bar", root);
        // The health bar's fill starts at 48 by 4.
        fill.transform.sizeDelta = new Vector2(48, 4);
        fill.AddComponent<Image>();
        Set(box, "root", root);
        Set(box, "nameLabel", Text(name + ".name", root));
        Set(box, "levelLabel", Text(name + ".level", root));
        Set(box, "healthFill", fill.transform);
        Set(box, "healthLabel", Text(name + ".hp", root));
        // The box starts hidden, so Describe skips it until something activates its root.
        root.SetActive(false);
        return box;
    }

    // ---- what a person or a test does with it ---------------------------------------------------

    public T Find<T>(string name) where T : class =>
        _byName.TryGetValue(name, out var go) ? go.GetComponent<T>() : throw new ArgumentException($"nothing called {name}");

    /// <summary>
    /// An unknown name gives false here, whereas Find throws.
    /// </summary>
    public bool Shown(string name) => _byName.TryGetValue(name, out var go) && go.activeInHierarchy;

    /// <summary>The text of a label or an input field.</summary>
    public string Read(string name) => Find<TMP_InputField>(name)?.text ?? Find<TextMeshProUGUI>(name).text;

    /// <summary>Clicks a button; nothing happens while it is hidden or not interactable.</summary>
    public bool Click(string name) => Find<Button>(name).Click();

    /// <summary>
    /// The text is assigned directly, with no interactable or visibility check.
    /// </summary>
    public void Type(string name, string text) => Find<TMP_InputField>(name).text = text;

    /// <summary>Enter in a field; nothing happens while it is hidden or not interactable.</summary>
    public bool Enter(string name) => Find<TMP_InputField>(name).Submit();

    /// <summary>The walker's cell, read back from where the zone's map is scrolled.</summary>
    public (int X, int Y) Walker()
    {
        // The map scrolls opposite to the walker, so the map's offset leads back to the walker's
        // cell.
        var at = Find<RawImage>("map").rectTransform.anchoredPosition;
        // The offset is cut to an int and then halved, so the result is in art pixels from the
        // view's centre; an offset of (-32, 0) gives px = 144 + 16 = 160 and py = 96.
        int px = ViewW / 2 - (int)at.x / Scale, py = ViewH / 2 - (int)at.y / Scale;
        // Cells are counted from each tile's centre, and the row is flipped because the UI's y
        // grows upward while map rows count from the top.
        return ((px - Tile / 2) / Tile, ZoneSet.Verdmere.Height - 1 - (py - Tile / 2) / Tile);
    }

    /// <summary>The zone's painted map.</summary>
    public Texture2D ZoneTexture => (Texture2D)Find<RawImage>("map").texture;

    /// <summary>Every visible text, field and button, and the zone with the walker on it.</summary>
    public string Describe()
    {
        var text = new StringBuilder();
        foreach (var root in _roots) Describe(root, text);
        // The map is drawn only while the zone's root is active.
        if (Shown("zona"))
        {
            var (wx, wy) = Walker();
            var map = ZoneSet.Verdmere.Map;
            for (int y = 0; y < map.Height; y++)
            {
                text.Append("  ");
                for (int x = 0; x < map.Width; x++)
                    text.Append(x == wx && y == wy ? '@' : map.At(x, y) switch
                    {
                        TileKind.Blocked => '#', TileKind.Path => '+', TileKind.Grass => ',', TileKind.Water => '~', _ => '.',
                    });
                text.Append('\n');
            }
        }
        return text.ToString();
    }

    private void Describe(GameObject go, StringBuilder text)
    {
        // An inactive object is skipped together with its whole subtree.
        if (!go.activeInHierarchy) return;
        if (go.GetComponent<Button>() is { } button)
        {
            // A button is written as one line with its label, and its children are not visited, so
            // the label is not listed a second time.
            var label = button.GetComponentInChildren<TextMeshProUGUI>()?.text.Replace('\n', ' ');
            text.Append($"  [{go.name}] {label}{(button.interactable ? "" : " (spento)")}\n");
            return;
        }
        if (go.GetComponent<TMP_InputField>() is { } field)
            text.Append($"  {go.name}: \"{field.text}\"{(field.interactable ? "" : " (spento)")}\n");
        else if (go.GetComponent<TextMeshProUGUI>() is { text.Length: > 0 } label)
            text.Append($"  {go.name}: {label.text.Replace("\n", " / ")}\n");
        // Children follow their parent in the order they were made, so the output is a depth-first
        // listing.
        foreach (var child in _children[go]) Describe(child, text);
    }

    // ---- building blocks -------------------------------------------------------------------------

    private GameObject Make(string name, GameObject parent)
    {
        var go = new GameObject(name);
        // The empty child list is registered before anything can be added under this object.
        _children[go] = new List<GameObject>();
        if (parent is null) _roots.Add(go);
        else { go.transform.SetParent(parent.transform); _children[parent].Add(go); }
        _byName[name] = go;
        return go;
    }

    private TextMeshProUGUI Text(string name, GameObject parent) => Make(name, parent).AddComponent<TextMeshProUGUI>();

    private TMP_InputField Field(string name, GameObject parent) => Make(name, parent).AddComponent<TMP_InputField>();

    private Button Button(string name, GameObject parent, string label)
    {
        var button = Make(name, parent).AddComponent<Button>();
        // The label is a child named after the button with ".label" added, and Describe and the
        // label lookups find it with GetComponentInChildren.
        Text(name + ".label", button.gameObject).text = label;
        return button;
    }

    /// <summary>Buttons named prefix1, prefix2, ..., with their labels.</summary>
    private Button[] Buttons(string prefix, GameObject parent, int count, out TextMeshProUGUI[] labels)
    {
        var buttons = new Button[count];
        labels = new TextMeshProUGUI[count];
        for (int i = 0; i < count; i++)
        {
            // The numbering starts at 1, so the prefix "hunt.slot" gives hunt.slot1 to hunt.slot3.
            buttons[i] = Button($"{prefix}{i + 1}", parent, "");
            labels[i] = buttons[i].GetComponentInChildren<TextMeshProUGUI>();
        }
        return buttons;
    }

    /// <summary>Sets a serialized field, private or not, as the scene file would.</summary>
    private static void Set(object target, string field, object value)
    {
        // The field must be declared on the target's own type, or be non-private on a base type,
        // because a base type's private fields are not found this way.
        var info = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            ?? throw new MissingFieldException(target.GetType().Name, field);
        info.SetValue(target, value);
    }
}
