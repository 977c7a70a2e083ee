using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Galberio.Core.Contracts;
using Galberio.Core.Moves;
using Galberio.Presentation;

namespace Galberio.Client.Battle
{
    /// <summary>The battle, on screen.</summary>
    public sealed class BattleScreen : MonoBehaviour
    {
        [Header("Creatures")]
        [SerializeField] private Image foeSprite;
        [SerializeField] private Image mineSprite;

        [Header("Info boxes")]
        [SerializeField] private CreatureBox foeBox;
        [SerializeField] private CreatureBox myBox;

        [Header("Message")]
        [SerializeField] private TextMeshProUGUI message;

        [Header("Menus")]
        [SerializeField] private GameObject menuPanel;
        [SerializeField] private Button[] moveButtons = System.Array.Empty<Button>();
        [SerializeField] private TextMeshProUGUI[] moveLabels = System.Array.Empty<TextMeshProUGUI>();
        [SerializeField] private Button switchButton;
        [SerializeField] private Button forfeitButton;
        [SerializeField] private Button sealButton;

        [SerializeField] private GameObject slotPanel;
        [SerializeField] private TextMeshProUGUI slotPrompt;
        [SerializeField] private Button[] slotButtons = System.Array.Empty<Button>();
        [SerializeField] private TextMeshProUGUI[] slotLabels = System.Array.Empty<TextMeshProUGUI>();
        [SerializeField] private Button slotBackButton;

        [Header("Art")]
        [SerializeField] private CreatureArt art;

        /// <summary>The art table this battle dresses its news with.</summary>
        public CreatureArt Art => art;

        public event System.Action<int> MoveChosen;
        public event System.Action<int> SlotChosen;
        public event System.Action Forfeited;
        public event System.Action SealAsked;

        /// <summary>Against the wild there may be nets and flights; against a player, there may not.</summary>
        public bool IsHunt { get; set; }

        private BattleView _view;
        private IMoveLookup _moves;

        private void Awake()
        {
            for (int i = 0; i < moveButtons.Length; i++)
            {
                // Copy the loop variable so each listener keeps its own index; a lambda over i
                // would see the value it has after the loop ends.
                int index = i;
                moveButtons[i].onClick.AddListener(() => { HideMenus(); MoveChosen?.Invoke(index); });
            }
            for (int i = 0; i < slotButtons.Length; i++)
            {
                // Same capture as the move buttons, so each button reports its own team slot.
                int slot = i;
                slotButtons[i].onClick.AddListener(() => { HideMenus(); SlotChosen?.Invoke(slot); });
            }
            if (switchButton != null)
                switchButton.onClick.AddListener(() => AskSlot("Chi mandi in campo?", true));
            if (slotBackButton != null)
                slotBackButton.onClick.AddListener(() => { if (_view != null) AskAction(); });
            if (sealButton != null)
                sealButton.onClick.AddListener(() => { HideMenus(); SealAsked?.Invoke(); });
            if (forfeitButton != null)
                forfeitButton.onClick.AddListener(() => { HideMenus(); Forfeited?.Invoke(); });

            // Menus start hidden, and only AskAction or AskSlot brings one up.
            HideMenus();
        }

        /// <summary>Takes the table a battle is fought at.</summary>
        public void Bind(BattleView view, IMoveLookup moves)
        {
            _view = view;
            _moves = moves;
            Refresh();
        }

        /// <summary>Paints the boxes and the creatures from the view.</summary>
        public void Refresh()
        {
            if (_view == null) return;
            Paint(_view.Foe, foeSprite, foeBox, false);
            Paint(_view.Me, mineSprite, myBox, true);
        }

        private void Paint(Side side, Image sprite, CreatureBox box, bool mine)
        {
            // Both sides are painted the same way; only the mine flag decides back sprite and
            // exact numbers.
            CreatureOnField c = _view.Active(side);

            if (art != null && sprite != null)
            {
                sprite.sprite = art.Of(c.Species, mine);
                // A species missing from the art table gives no sprite, so the image is switched
                // off instead of drawing an empty frame.
                sprite.enabled = sprite.sprite != null;
            }
            box.Show(c.Name, c.Level, c.Hp, c.MaxHp, mine);
        }

        /// <summary>Puts a line in the tray.</summary>
        public void Say(string text)
        {
            if (message != null) message.text = text;
        }

        /// <summary>
        /// Plays the engine's news beat by beat: a line to read, a creature sent out, a hit that
        /// makes the attacker jump toward its victim, a bar that loses its length, a fall. The
        /// seeing is a pause and a line, paced by the time each beat was written on.
        /// </summary>
        public IEnumerator Play(IReadOnlyList<Beat> beats)
        {
            foreach (Beat beat in beats)
            {
                switch (beat)
                {
                    case Say line:
                        Say(line.Text);
                        break;
                    case SendOut sent:
                        Say(sent.Text);
                        Refresh();
                        break;
                    case Strike hit:
                        Say(hit.Text);
                        yield return Flash(hit.Attacker);
                        // Strike and Drain wait on their own animation and skip the pause below,
                        // so the attack jump is not followed by a second wait.
                        continue;
                    case Drain drain:
                        yield return Bleed(drain);
                        continue;
                    case Faint down:
                        Say(down.Text);
                        break;
                    case Finish end:
                        Say(end.Text);
                        break;
                }

                // Every other beat holds for its own time: 1500 milliseconds is 1.5 seconds.
                yield return new WaitForSeconds(beat.Milliseconds / 1000f);
            }

            // A last repaint puts the boxes in line with the view once every beat has played.
            Refresh();
        }

        /// <summary>
        /// The attack: the striker slides a few points toward whoever it struck and back, snapped
        /// to the pixel and whole, because at this size a half-pixel of it is all there is.
        /// </summary>
        private IEnumerator Flash(Side attacker)
        {
            // Only the player's side counts as mine; every other side is treated as the foe.
            Image sprite = attacker == _view.Me ? mineSprite : foeSprite;
            if (sprite == null) yield break;

            RectTransform rect = sprite.rectTransform;
            Vector2 home = rect.anchoredPosition;

            // The player's creature jumps up-right toward the foe; the foe's jumps down-left.
            Vector2 toward = attacker == _view.Me ? new Vector2(8, 4) : new Vector2(-8, -4);

            // Out and back take 0.09 seconds each, so a whole jump lasts about 0.18 seconds.
            yield return Slide(rect, home, home + toward, 0.09f);
            yield return Slide(rect, home + toward, home, 0.09f);
            // Slide stops before reaching t equal to seconds, so the sprite is set back home
            // exactly.
            rect.anchoredPosition = home;
        }

        private static IEnumerator Slide(RectTransform rect, Vector2 from, Vector2 to, float seconds)
        {
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                Vector2 p = Vector2.Lerp(from, to, t / seconds);
                // Rounding keeps the sprite on whole pixels: a point at (3.6, 1.8) is drawn at (4,
                // 2).
                rect.anchoredPosition = new Vector2(Mathf.Round(p.x), Mathf.Round(p.y));
                yield return null;
            }
        }

        /// <summary>The bar loses its length over the beat, and the number counts down with it.</summary>
        private IEnumerator Bleed(Drain drain)
        {
            CreatureBox box = drain.Target == _view.Me ? myBox : foeBox;

            // A Drain of zero milliseconds never enters the loop and goes straight to the final
            // value.
            for (float seconds = drain.Milliseconds / 1000f, time = 0f; time < seconds; time += Time.deltaTime)
            {
                // Going from 40 to 10 over one second shows 25 at half a second.
                int shown = Mathf.RoundToInt(Mathf.Lerp(drain.From, drain.To, time / seconds));
                box.Show(NameAt(drain.Target), LevelAt(drain.Target), shown, drain.MaxHp, drain.Target == _view.Me);
                yield return null;
            }

            // The loop ends before time reaches seconds, so the exact final health is drawn here.
            box.Show(NameAt(drain.Target), LevelAt(drain.Target), drain.To, drain.MaxHp, drain.Target == _view.Me);
        }

        private string NameAt(Side side) => _view.Active(side).Name;
        private int LevelAt(Side side) => _view.Active(side).Level;

        /// <summary>Asks what to do with the active creature.</summary>
        public void AskAction()
        {
            if (_view == null) return;

            CreatureOnField self = _view.Mine.Active;
            Say($"Cosa fa {self.Name}?");

            for (int i = 0; i < moveButtons.Length; i++)
            {
                // Buttons beyond the creature's known moves are hidden, not left with old labels.
                bool has = self.Moves != null && i < self.Moves.Count;
                moveButtons[i].gameObject.SetActive(has);
                if (!has) continue;

                Galberio.Wire.MoveView m = self.Moves[i];
                Move move = _moves.Get(new MoveId(m.Id));
                moveLabels[i].text = $"{move.Name}  {self.PpOf(i)}/{m.MaxPp}";
                // With every move out of PP, all the buttons stay pressable, so the player is
                // never left with nothing to choose.
                moveButtons[i].interactable = self.PpOf(i) > 0 || AllSpent(self);
            }

            // Capture is only offered in a hunt, and the same button reads flee in a hunt or
            // forfeit against a player.
            if (sealButton != null) sealButton.gameObject.SetActive(IsHunt);

            if (forfeitButton != null)
            {
                TextMeshProUGUI label = forfeitButton.GetComponentInChildren<TextMeshProUGUI>(includeInactive: true);
                if (label != null) label.text = IsHunt ? "Fuggi" : "Resa";
            }

            slotPanel.SetActive(false);
            menuPanel.SetActive(true);
        }

        private static bool AllSpent(CreatureOnField self)
        {
            // A creature with no move list does not count as having spent everything.
            if (self.Moves == null) return false;
            for (int i = 0; i < self.Moves.Count; i++)
                if (self.PpOf(i) > 0) return false;
            return true;
        }

        /// <summary>Asks which creature to put in — to start with, or after one falls.</summary>
        public void AskSlot(string prompt, bool canGoBack = false)
        {
            if (_view == null) return;

            Say(prompt);
            if (slotPrompt != null) slotPrompt.text = prompt;

            IReadOnlyList<CreatureOnField> team = _view.Mine.Team;
            for (int i = 0; i < slotButtons.Length; i++)
            {
                bool shown = i < team.Count;
                slotButtons[i].gameObject.SetActive(shown);
                if (!shown) continue;

                CreatureOnField c = team[i];
                slotLabels[i].text = c.IsFainted ? $"{c.Name}\nKO" : $"{c.Name}\n{c.Hp}/{c.MaxHp}";

                // The creature already out and any fainted one can be seen but not picked; before
                // the leads are chosen nobody is out yet.
                bool isOut = i == _view.Mine.ActiveIndex && _view.Phase != BattlePhase.TeamPreview;
                slotButtons[i].interactable = !c.IsFainted && !isOut;
            }

            // After a faint there is no going back, since a replacement must be chosen.
            if (slotBackButton != null) slotBackButton.gameObject.SetActive(canGoBack);

            menuPanel.SetActive(false);
            slotPanel.SetActive(true);
        }

        /// <summary>Empties the screen for the next battle.</summary>
        public void Clear()
        {
            _view = null;
            _moves = null;
            if (foeSprite != null) foeSprite.enabled = false;
            if (mineSprite != null) mineSprite.enabled = false;
            // The boxes are hidden and not cleared, so the next Show fills them in again.
            foeBox.Hide();
            myBox.Hide();
            HideMenus();
        }

        public void HideMenus()
        {
            if (menuPanel != null) menuPanel.SetActive(false);
            if (slotPanel != null) slotPanel.SetActive(false);
        }
    }

    /// <summary>
    /// One battle info box: name, level, the health bar, and the number that can afford to wait.
    /// </summary>
    [System.Serializable]
    public sealed class CreatureBox
    {
        [SerializeField] private GameObject root;
        [SerializeField] private TextMeshProUGUI nameLabel;
        [SerializeField] private TextMeshProUGUI levelLabel;
        [SerializeField] private RectTransform healthFill;
        [SerializeField] private TextMeshProUGUI healthLabel;

        /// <summary>
        /// A negative value means the full bar width has not been read yet; it is taken once from
        /// the fill's starting width.
        /// </summary>
        private float fullWidth = -1f;

        /// <summary>
        /// The whole creature: name, level, the health bar by share, and the number only when
        /// it is exact. On the other side there is a bar to read and no number to have.
        /// </summary>
        public void Show(string creatureName, int level, int hp, int maxHp, bool exact = false)
        {
            if (root != null) root.SetActive(true);
            if (nameLabel != null) nameLabel.text = creatureName;
            if (levelLabel != null) levelLabel.text = $"Lv{level}";
            SetHealth(hp, maxHp);
            // Only the player's box gets numbers; the foe's health label is left empty.
            if (healthLabel != null) healthLabel.text = exact ? $"{hp}/{maxHp}" : string.Empty;
        }

        public void Hide()
        {
            if (root != null) root.SetActive(false);
        }

        /// <summary>Fills the bar by the share left, snapped whole so the pixels stay crisp.</summary>
        public void SetHealth(int hp, int maxHp)
        {
            if (healthFill == null) return;
            if (fullWidth < 0f) fullWidth = healthFill.sizeDelta.x;

            // A maxHp of zero or less reads as an empty bar, and the share is kept between 0 and
            // 1.
            float share = maxHp <= 0 ? 0f : Mathf.Clamp01(hp / (float)maxHp);
            float width = Mathf.Round(fullWidth * share);
            // Any health above zero keeps at least one pixel of bar: 1 HP out of 300 on a 48-pixel
            // bar rounds to 0 and is raised to 1.
            if (width < 1f && hp > 0) width = 1f;

            healthFill.sizeDelta = new Vector2(width, healthFill.sizeDelta.y);

            Image fill = healthFill.GetComponent<Image>();
            if (fill != null) fill.color = Colour(share);
        }

        private static Color Colour(float share)
        {
            // More than half is green, more than a fifth is amber, and anything less is red;
            // exactly 0.5 is already amber.
            return share > 0.5f ? new Color32(0x5C, 0xC8, 0x5C, 0xFF)
                 : share > 0.2f ? new Color32(0xE8, 0xB1, 0x3C, 0xFF)
                                : new Color32(0xD8, 0x4C, 0x4C, 0xFF);
        }
    }
}
