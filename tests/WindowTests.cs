/*
 * Drives the player-facing windows: the radial ring with its "Ворони" group, the book's key, gift
 * and wardrobe tabs, the "raven test" window with its workshop tabs and black box, the orders ring
 * and the perch. Tests act through World helpers that pick ring pieces, click book buttons, press
 * immediate-mode GUI buttons and tap keys. They then check what landed in the BepInEx config file,
 * the player's or the perch's ZDO, the workshop files, and messages counted from MessageHud.Shown
 * since a remembered index. Dispose closes any open panel and restores the saved land setting, the
 * perch turn, the flight motor and the replay. It also deletes the workshop files and any placed
 * perch, so each test starts from built-in values.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;
using Xunit;

namespace WeldaVex.Tests
{
    [Collection("world")]
    public sealed class WindowTests : IDisposable
    {
        private readonly World _world;
        /// <summary>
        /// Read when the instance is built, which xUnit does once per test, so Dispose can put back
        /// whatever this test changed.
        /// </summary>
        private readonly string _landSaved = LandPanel.Saved.Value;
        /// <summary>
        /// Set by PlacePerch, so Dispose can destroy a perch left in the world.
        /// </summary>
        private GameObject _perch;

        public WindowTests(World world)
        {
            _world = world;
        }

        public void Dispose()
        {
            // Closed through its own "Закрити" button rather than removed, so the window's own
            // close step runs.
            if (DevPanel.IsOpen) World.Gui("Закрити");
            if (WingPanel.IsOpen) WingPanel.Toggle();
            // Returns the flight motor to its built-in values; the saved flight file is deleted
            // just after, so none of this test's values carry over.
            RavenMotor.ToBuilt();
            LandPanel.Saved.Value = _landSaved;
            PerchTurn.Reset();
            File.Delete(PerchTurn.FilePath);
            File.Delete(RavenMotor.FilePath);
            FlightStage.Replay = null;
            if (_perch != null) UnityEngine.Object.Destroy(_perch);
            _world.Clear();
        }

        private static string ConfigText()
        {
            // The BepInEx config file named after the plugin Guid; tests match whole "key =
            // value\n" lines in it.
            return File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));
        }

        private ZDO PlayerZdo { get { return _world.Player.GetComponent<ZNetView>().GetZDO(); } }

        private static RadialMenuElement Piece(string name)
        {
            return World.Pieces().Single(e => e.Name == name);
        }

        private static bool Grey(RadialMenuElement e)
        {
            // A piece that cannot act has its icon tinted away from white.
            return e.Icon.color != Color.white;
        }

        private static GameObject Book { get { return GameObject.Find("RavenWatch_Book"); } }

        private static string[] BookTexts()
        {
            return Book.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();
        }

        // The row of the key page that names the gift.
        private static Transform Row(string label)
        {
            // Only the text whose parent also holds a button counts, so a heading or message with
            // the same words is skipped and the key row is found.
            return Book.GetComponentsInChildren<TMP_Text>().First(t => t.text == label && t.transform.parent.GetComponentInChildren<Button>() != null).transform.parent;
        }

        private static void Bind(string label, KeyCode key)
        {
            // Pressing the row's button starts key capture; the tapped key is then taken as the
            // binding, or as Escape or Backspace, which cancel or clear it.
            Row(label).GetComponentInChildren<Button>().onClick.Invoke();
            World.Tap(key);
        }

        [Fact]
        public void RavensGroupJoinsTheWheelOnlyWithAWornRavenAndOpensTheBook()
        {
            // With no raven worn the ring has no raven group; the wheel is closed before seating
            // so it reopens with fresh pieces.
            Assert.DoesNotContain("Ворони", World.Radial());
            World.Wheel.Close();
            _world.Seat(false, 1, 0f);
            Assert.Contains("Ворони", World.Radial());
            World.Pick("Ворони");
            // The book takes the first seat clockwise from the top; light (level 2) and Munin's gifts stay hidden.
            Assert.Equal(new[] { "Кільце ворона", "Книга воронів", "Накази", "Думка Хугіна", "Розвідка", "Удар в очі" },
                World.Pieces().Select(e => e.Name).ToArray());
            // A piece that lacks strength stays on the ring, greyed, with the reason in its
            // subtitle.
            Assert.True(Grey(Piece("Розвідка")));
            Assert.Contains("бракує сили", Piece("Розвідка").SubTitle);
            Assert.False(Grey(Piece("Думка Хугіна")));
            World.Pick("Книга воронів");
            // Picking the book closes the ring and opens the book window.
            Assert.False(Hud.InRadial());
            Assert.Contains("КНИГА ВОРОНІВ", BookTexts());
        }

        [Fact]
        public void RavenRingKeyHeldAndReleasedOnAPieceFeedsHugin()
        {
            ItemDrop.ItemData hugin = _world.Seat(false, 1, 50f);
            _world.Give("Raspberry", 2);
            RavenKeys.Set("ring", new KeyboardShortcut(KeyCode.R));
            // Remembered so only messages shown during this test are compared.
            int shown = MessageHud.Shown.Count;
            Input.Press(KeyCode.R);
            // Holding the key for half a second opens the ring.
            Loop.Run(0.5f);
            Assert.Equal("Кільце ворона", World.Wheel.CurrentConfig.LocalizedName);
            World.Point("Погодувати Хугіна");
            // Releasing while pointing at a piece triggers that piece and closes the ring, here
            // feeding Hugin one of the two berries.
            Input.Release(KeyCode.R);
            Loop.Run(0.2f);
            Assert.False(Hud.InRadial());
            Assert.Contains("Хугін з'їв: $item_raspberry. Довіра +5.", World.MessagesSince(shown));
            Assert.Equal(1, _world.Player.GetInventory().CountItems("$item_raspberry"));
            Assert.True(Trust.FedToday(hugin));

            // A tap leaves the ring open for a click; released over the middle it does nothing.
            World.Tap(KeyCode.R);
            Assert.True(Hud.InRadial());
            // Hugin was just fed, so his feed piece now says he is full.
            Assert.Equal("сьогодні вже ситий", Piece("Погодувати Хугіна").SubTitle);
            World.Tap(KeyCode.Escape);
            Input.Press(KeyCode.R);
            Loop.Run(0.5f);
            // Index -1 selects no piece: the middle of the ring.
            World.Wheel.Select(-1);
            Input.Release(KeyCode.R);
            Loop.Run(0.2f);
            Assert.False(Hud.InRadial());
            // Only the first feed's message was shown in all, so releasing over the middle did
            // nothing.
            Assert.Single(World.MessagesSince(shown));
        }

        [Fact]
        public void RingPiecesThatCannotActSayWhyAndTheKeyWaitsForOpenWindows()
        {
            _world.Seat(false, 1, 50f);
            // Munin is set to level 0 and so is still asleep; with no food in the bag Hugin's
            // piece gives that reason instead.
            Trust.SetLevel(_world.Seat(true, 1, 50f), 0, 0f);
            RavenKeys.Set("ring", new KeyboardShortcut(KeyCode.R));
            World.Tap(KeyCode.R);
            Assert.Equal("нема ягід, грибів, меду чи риби", Piece("Погодувати Хугіна").SubTitle);
            Assert.Equal("ще спить", Piece("Погодувати Муніна").SubTitle);
            Assert.True(Grey(Piece("Погодувати Муніна")));
            // Taking Hugin off leaves him offended, so seating him again is greyed with the time
            // still left.
            World.Pick("Зняти Хугіна");
            World.Tap(KeyCode.R);
            Assert.Equal("не на плечі", Piece("Погодувати Хугіна").SubTitle);
            Assert.StartsWith("ще ображений: ", Piece("Посадити Хугіна").SubTitle);
            Assert.True(Grey(Piece("Посадити Хугіна")));
            World.Tap(KeyCode.Escape);

            // With chat focused or the inventory open, the ring key does not open the ring.
            Chat.instance.m_hasFocus = true;
            World.Tap(KeyCode.R);
            Chat.instance.m_hasFocus = false;
            Assert.False(Hud.InRadial());
            InventoryGui.instance.Show(null);
            World.Tap(KeyCode.R);
            InventoryGui.instance.Hide();
            Assert.False(Hud.InRadial());
        }

        [Fact]
        public void BookKeysTabWritesTheCapturedShortcutIntoTheConfig()
        {
            _world.Seat(false, 1, 0f);
            World.OpenBook("Клавіші");
            // Capture starts on the scouting row and waits, showing the prompt until a key comes.
            Row("Розвідка").GetComponentInChildren<Button>().onClick.Invoke();
            Assert.Contains("Натисни клавішу…", BookTexts());
            Input.Press(KeyCode.LeftShift);
            World.Tap(KeyCode.J);
            Input.Release(KeyCode.LeftShift);
            // Left Shift is held while J is tapped. The config keeps BepInEx's form of main key
            // then modifier, while the book shows "Shift+J".
            Assert.Contains("Hugin scout = J + LeftShift\n", ConfigText());
            Assert.Contains("Shift+J", Row("Розвідка").GetComponentsInChildren<TMP_Text>().Select(t => t.text));
        }

        [Fact]
        public void KeyCaptureMarksClashesCancelsOnEscAndClearsOnBackspace()
        {
            _world.Seat(false, 1, 0f);
            World.OpenBook("Клавіші");
            // Alpha1 clashes with the game's first hotbar slot. B clashes with the book's own key
            // and with this gift, so three rows carry the "!" marker.
            Bind("Думка Хугіна", KeyCode.Alpha1);
            Bind("Удар в очі", KeyCode.B);
            string[] texts = BookTexts();
            Assert.Contains(texts, t => t.Contains("Також на цій клавіші: гра: панель швидкого доступу 1."));
            Assert.Contains(texts, t => t.Contains("Також на цій клавіші: ця ж книга: Книга воронів."));
            Assert.Contains(texts, t => t.Contains("Також на цій клавіші: ця ж книга: Удар в очі."));
            Assert.Equal(3, texts.Count(t => t == "<color=#E6C77C><b>!</b></color>"));

            // Escape during capture cancels it and keeps Alpha1; Backspace clears the binding to
            // an empty value.
            Bind("Думка Хугіна", KeyCode.Escape);
            Assert.DoesNotContain("Натисни клавішу…", BookTexts());
            Assert.Contains("Hugin thought = Alpha1\n", ConfigText());
            Bind("Думка Хугіна", KeyCode.Backspace);
            Assert.Contains("Hugin thought = \n", ConfigText());
            // Outside capture, Escape closes the book.
            World.Tap(KeyCode.Escape);
            Assert.Null(Book);
        }

        [Fact]
        public void ClearAllKeysEmptiesTheKeysAndTheBookGivesWayToTheInventory()
        {
            _world.Seat(false, 1, 0f);
            RavenKeys.Set("scout", new KeyboardShortcut(KeyCode.J));
            World.OpenBook("Дари");
            // One frame with the inventory shown is enough for the book to close in its favour.
            InventoryGui.instance.Show(null);
            Loop.Frame();
            InventoryGui.instance.Hide();
            Assert.Null(Book);
            World.OpenBook("Клавіші");
            // Every binding is emptied in the config, and the book's key row shows "—".
            World.Click("Прибрати всі клавіші");
            Assert.Contains("Hugin scout = \n", ConfigText());
            Assert.Contains("Book of ravens = \n", ConfigText());
            Assert.Contains("—", Row("Відкрити книгу воронів").GetComponentsInChildren<TMP_Text>().Select(t => t.text));
        }

        [Fact]
        public void KeysTabBindsTheRingKeyAndLeavesOutThePlaceholderGifts()
        {
            _world.Seat(false, 1, 50f);
            World.OpenBook("Клавіші");
            // Placeholder gifts have no row on the keys tab.
            Assert.DoesNotContain("Крила Одіна", BookTexts());
            Assert.DoesNotContain("Звір Муніна", BookTexts());
            Bind("Кільце ворона", KeyCode.R);
            // The book is closed first; the new R binding then opens the ring from play.
            World.Tap(KeyCode.Escape);
            World.Tap(KeyCode.R);
            Assert.Equal("Кільце ворона", World.Wheel.CurrentConfig.LocalizedName);
        }

        [Fact]
        public void WardrobePieceIsWornAndPublishedOnThePlayerZdo()
        {
            // Level 4 is high enough for the bronze helmet to be offered.
            ItemDrop.ItemData hugin = _world.Seat(false, 4, 50f);
            World.OpenBook("Вбрання");
            World.Click("$item_helmetbronze");
            // The worn piece is published on the player's ZDO as "HelmetBronze|" and kept on the
            // raven item; a second click takes it off, leaving "|".
            Assert.Equal("HelmetBronze|", PlayerZdo.GetString(Outfits.KeyH, ""));
            Assert.Equal("HelmetBronze", hugin.m_customData["RavenWatch_OutfitHead"]);
            Assert.Contains("На голові: <color=#E6C77C>$item_helmetbronze</color>", BookTexts());
            World.Click("$item_helmetbronze");
            Assert.Equal("|", PlayerZdo.GetString(Outfits.KeyH, ""));
        }

        [Fact]
        public void WardrobeIsLockedBelowLevelThreeAndPiecesOpenWithTheirLevel()
        {
            ItemDrop.ItemData hugin = _world.Seat(false, 2, 50f);
            World.OpenBook("Вбрання");
            Assert.Contains(BookTexts(), t => t.Contains("Вбрання відкриється на 3-му рівні довіри."));
            Assert.DoesNotContain("$item_helmetbronze", BookTexts());
            // Level 3 opens the wardrobe, but with no trust none of the head pieces is open yet.
            Trust.SetLevel(hugin, 3, 0f);
            // Switching tabs away and back makes the book show the wardrobe for the new level.
            World.Click("Дари");
            World.Click("Вбрання");
            Assert.Contains("<b>На голову (0 із 1)</b>", BookTexts());
            Assert.Contains("Поки нічого: відкриється з довірою.", BookTexts());
            Assert.DoesNotContain("$item_helmetbronze", BookTexts());
        }

        [Fact]
        public void RavenTestOpensTheTestWindowWhoseTabsSaveAndFire()
        {
            _world.Seat(false, 2, 50f);
            Assert.Contains("raven: Тестове вікно: Анімації. F8 — мишка між вікном і грою.", World.Console("raven test"));
            // The window draws on the next frame.
            Loop.Frame();
            Assert.Contains("Ворони: тест", GUI.Drawn);
            Assert.Contains("Хугін: сидить", GUI.Drawn);
            // "−" lowers the back value from its built-in 0.3 to 0.25; "Скинути все" brings back
            // 0.3, and each save writes the current value.
            World.Gui("−");
            World.Gui("Зберегти");
            Assert.Contains("app.back=0.25;", ConfigText());
            World.Gui("Скинути все");
            World.Gui("Зберегти");
            Assert.Contains("app.back=0.3;", ConfigText());

            string chosen = Path.Combine(Paths.ConfigPath, "RavenWatch", "sounds_chosen.txt");
            World.Gui("Звуки");
            World.Gui("Ворони");
            // The star toggles a sound into and out of the chosen-sounds file.
            World.Gui("☆");
            Assert.Contains("sfx_crow_idle", File.ReadAllLines(chosen));
            World.Gui("★");
            Assert.DoesNotContain("sfx_crow_idle", File.ReadAllLines(chosen));

            // Firing a passive both writes a status line in the window and shows a game message.
            int shown = MessageHud.Shown.Count;
            World.Gui("Пасивки");
            World.Gui("▶");
            Assert.Contains("Легкий крок: запущено.", GUI.Drawn);
            Assert.NotEmpty(World.MessagesSince(shown));
        }

        [Fact]
        public void TestWindowHoldsTheMouseUntilF8SkipsAbsentRavensAndResetsCooldowns()
        {
            _world.Seat(true, 2, 50f);
            World.Console("raven test");
            Loop.Frame();
            // The window holds the mouse as soon as it opens; F8 releases it to the game.
            Assert.True(TextInput.IsVisible());
            World.Tap(KeyCode.F8);
            Assert.False(TextInput.IsVisible());
            World.Gui("Пасивки");
            // Hugin is not worn, so the first ▶ that answers is Munin's.
            World.Gui("▶");
            Assert.Contains("Злість: запущено.", GUI.Drawn);
            // A far-off cooldown is planted so the reset has something to clear; every
            // "RavenWatch_cd_" key is gone after it.
            _world.Player.m_customData["RavenWatch_cd_scout"] = "99999999";
            World.Gui("Скинути перезарядки всіх дарів");
            Assert.Contains("Перезарядки й образи скинуто.", GUI.Drawn);
            Assert.DoesNotContain(_world.Player.m_customData.Keys, k => k.StartsWith("RavenWatch_cd_"));
        }

        [Fact]
        public void WorkshopTabsSaveTheFlightAndThePerchTurn()
        {
            _world.Seat(false, 1, 50f);
            World.Console("raven test");
            World.Gui("Політ");
            World.Gui("Зберегти");
            // Saving the flight tab writes Hugin's cruise of 9 to the flight file.
            Assert.Contains("hugin.cruise=9", File.ReadAllLines(RavenMotor.FilePath));
            Assert.Contains("Збережено в flight.txt (і в лог).", GUI.Drawn);

            World.Gui("Розворот");
            // "+" raises the perch turn from the built-in 0.85 to 0.9. Resetting to built-in shows
            // 0.85 again, and opening the saved file brings back 0.90.
            World.Gui("+");
            World.Gui("Зберегти");
            Assert.Contains("seconds 0.9", File.ReadAllLines(PerchTurn.FilePath));
            World.Gui("Скинути до вбудованого");
            Assert.Contains("0.85", GUI.Drawn);
            World.Gui("Відкрити збережене");
            Assert.Contains("0.90", GUI.Drawn);
        }

        [Fact]
        public void FlightAndPerchTurnSavedInTheWorkshopAreInForceWhenTheStartReadsTheSettings()
        {
            World.Console("raven test");
            World.Gui("Політ");
            // Where the speed slider was moved to.
            RavenFlight.Hugin.Cruise = 12f;
            World.Gui("Зберегти");
            // Both tabs are reset to built-in values after saving, so only the files still hold 12
            // and 0.9.
            World.Gui("Скинути все");
            World.Gui("Розворот");
            World.Gui("+");
            World.Gui("Зберегти");
            World.Gui("Скинути до вбудованого");
            // The part of Awake that reads the raven items' settings.
            AccessTools.Method(typeof(Plugin), "BindRavenItem").Invoke(Plugin.Instance, null);
            Assert.Equal(12f, RavenFlight.Hugin.Cruise);
            Assert.Equal(0.9f, PerchTurn.Seconds, 3);
        }

        [Fact]
        public void WingBeatButtonOfTheTestWindowOpensTheWingEditor()
        {
            World.Console("raven test");
            // The button's answer names a wing beat of 10 frames, and the wing editor stays open.
            Assert.Contains("Змах крил — 10 кадрів", World.Gui("Змах крил"));
            Assert.True(WingPanel.IsOpen);
        }

        [Fact]
        public void BlackBoxKeepsTheLastFlightAndTakesANote()
        {
            _world.Seat(false, 1, 50f);
            World.Console("raven test");
            World.Gui("Політ");
            // The last 20 seconds of flight go to a file whose text starts with Hugin's section.
            // The window names the file in its note line.
            World.Gui("Зберегти останні 20 с");
            string file = BlackBox.Last.File;
            Assert.Contains("## Hugin: ", File.ReadAllText(file));
            Assert.Contains(GUI.Drawn, t => t.StartsWith("Чорна скринька: Хугін ") && t.EndsWith(Path.GetFileName(file)));
            World.Gui(GUI.Drawn.First(t => t.Contains("▶ Відтворити на картинці (Хугін")));
            // Replaying first and then adding a note appends a time with two decimals and the
            // raven's name, with the note text left empty.
            World.Gui("Дописати");
            Assert.Contains("Дописано в файл запису.", GUI.Drawn);
            Assert.Matches(@" \d+\.\d\d с \(Хугін\): \n$", File.ReadAllText(file));
        }

        [Fact]
        public void OrdersRingSendsHuginAlongAndCallsHimBack()
        {
            _world.Seat(false, 1, 50f);
            int shown = MessageHud.Shown.Count;
            World.Radial("Ворони", "Накази", "Лети поруч (Хугін)");
            // Following is stored as an int on the player's ZDO under Hugin's key; "Повернись"
            // sets it back to None.
            Assert.Equal(Orders.Follow, PlayerZdo.GetInt(Orders.KeyH, 0));
            Assert.Contains("Хугін: лечу поруч", World.MessagesSince(shown));
            World.Radial("Ворони", "Накази", "Хугін: ще", "Повернись");
            Assert.Equal(Orders.None, PlayerZdo.GetInt(Orders.KeyH, 0));
            Assert.Contains("Хугін: «Лети поруч» — повертаюсь на плече", World.MessagesSince(shown));
        }

        [Fact]
        public void OrdersThatCannotBeGivenSayWhyOnTheRingAndInTheCorner()
        {
            ItemDrop.ItemData hugin = _world.Seat(false, 1, 50f);
            int shown = MessageHud.Shown.Count;
            World.Radial("Ворони", "Накази");
            // Munin is not worn, so his follow order is refused.
            Assert.Equal("не на плечі", Piece("Лети поруч (Мунін)").SubTitle);
            World.Pick("Хугін: ще", "Бочка (Хугін)");
            World.Radial("Ворони", "Накази", "Хугін: ще");
            // While the barrel runs, another flight order is refused, both on the ring and in a
            // message.
            Assert.Equal("виконує «Бочка»", Piece("Петля (Хугін)").SubTitle);
            World.Pick("Петля (Хугін)");
            Assert.Contains("Хугін: петля — виконує «Бочка»", World.MessagesSince(shown));
            World.Radial("Ворони", "Накази", "Хугін: ще", "Повернись");
            World.Radial("Ворони", "Накази", "Хугін: ще");
            // After the return the barrel shows its cooldown, somewhere from 10 to 19 seconds.
            Assert.Matches("^ще 1[0-9] с$", Piece("Бочка (Хугін)").SubTitle);
            // No strength, then level 0, each gives its own reason on the follow piece.
            Power.SetValue(hugin, 0f);
            World.Radial("Ворони", "Накази");
            Assert.Equal("мало сили", Piece("Лети поруч (Хугін)").SubTitle);
            Trust.SetLevel(hugin, 0, 0f);
            World.Radial("Ворони", "Накази");
            Assert.Equal("ще спить", Piece("Лети поруч (Хугін)").SubTitle);
        }

        // The shipped perch built as a player builds it: its piece from the hammer's table, placed 3 m ahead.
        private PerchView PlacePerch()
        {
            // The perch piece is found by its name in the hammer's build table and placed 3 m
            // ahead of the player.
            Piece piece = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
                .Select(p => p.GetComponent<Piece>()).Single(p => p.m_name == "Жердина");
            Assert.True(_world.Player.PlacePiece(piece, _world.Player.transform.position + Vector3.forward * 3f, Quaternion.identity, false));
            // The newest perch in PerchView.All is taken as the one just placed.
            _perch = PerchView.All.Last().gameObject;
            return _perch.GetComponent<PerchView>();
        }

        // Who sits on each seat, as the perch's record says: H, M or "".
        private string[] Sitters()
        {
            ZDO zdo = _perch.GetComponent<ZNetView>().GetZDO();
            // Each seat's record is '|'-separated; its first field names the sitter.
            return new[] { 0, 1 }.Select(i => zdo.GetString(Perches.SeatKey(i), "").Split('|')[0]).ToArray();
        }

        [Fact]
        public void PerchTakesHuginOnEAndMuninOnAltEAndFeedsThemStrength()
        {
            // A new day begins, so today's count of perch strength starts from nothing.
            double day = EnvMan.instance.m_dayLengthSec;
            // Rounding the time up to a whole day moves it to the next day's start, e.g. 1500 s
            // with days of 1200 s becomes 2400 s.
            ZNet.instance.SetNetTime(Math.Ceiling(ZNet.instance.GetTimeSeconds() / day) * day);
            ItemDrop.ItemData hugin = _world.Seat(false, 1, 10f);
            ItemDrop.ItemData munin = _world.Seat(true, 1, 10f);
            PerchView perch = PlacePerch();
            int shown = MessageHud.Shown.Count;
            // Plain use sends Hugin and the alternate use sends Munin; both fly the 3 m within a
            // second.
            perch.Interact(_world.Player, false, false);
            perch.Interact(_world.Player, false, true);
            Loop.Run(1f);
            Assert.Contains("Хугін: летить на жердину за 3 м", World.MessagesSince(shown));
            Assert.Contains("Мунін: летить на жердину за 3 м", World.MessagesSince(shown));
            Assert.Equal(new[] { "H", "M" }, Sitters().OrderBy(s => s));
            Assert.True(PlayerZdo.GetBool("RavenWatch_PerchH", false) && PlayerZdo.GetBool("RavenWatch_PerchM", false));
            Assert.Contains("Забрати Хугіна", perch.GetHoverText());

            float before = Power.Get(hugin);
            Loop.Run(62f);
            // In the open a perch pays half its norm of 40 a day (1200 s): 1 a minute, paid in hundredths.
            Assert.True(Power.Get(hugin) - before >= 1f);
            // The hover text shows the open-air ×0.5 rate against the norm of 40, and 1 of 40 paid
            // today.
            Assert.Contains("просто неба · сила ×0.5 · норма 40 на день", perch.GetHoverText());
            Assert.Contains("сьогодні 1/40 сили", perch.GetHoverText());

            // Using it again calls Hugin back while Munin stays seated.
            perch.Interact(_world.Player, false, false);
            Loop.Run(1f);
            Assert.Contains("Хугін: повертається на плече", World.MessagesSince(shown));
            Assert.DoesNotContain("H", Sitters());
            Assert.False(Perches.On(hugin));
            Assert.True(Perches.On(munin));

            perch.Interact(_world.Player, false, false);
            Loop.Run(1f);
            shown = MessageHud.Shown.Count;
            // Breaking the perch sends both ravens back and clears every perch flag.
            perch.GetComponent<WearNTear>().Damage(new HitData(1000f));
            Loop.Run(1f);
            Assert.Equal(new[] { "Хугін: жердину зламано — летить до тебе", "Мунін: жердину зламано — летить до тебе" }, World.MessagesSince(shown));
            Assert.False(Perches.On(hugin) || Perches.On(munin) || PlayerZdo.GetBool("RavenWatch_PerchH", false) || PlayerZdo.GetBool("RavenWatch_PerchM", false));
        }

        [Fact]
        public void APerchPaysItsRateAtSixtyFramesASecond()
        {
            // Each count is a few thousandths and strength keeps two decimals: the rest must not be lost or rounded up.
            double day = EnvMan.instance.m_dayLengthSec;
            ZNet.instance.SetNetTime(Math.Ceiling(ZNet.instance.GetTimeSeconds() / day) * day);
            ItemDrop.ItemData hugin = _world.Seat(false, 1, 10f);
            PlacePerch().Interact(_world.Player, false, false);
            Loop.Run(1f);
            float before = Power.Get(hugin);
            // 180 s at 20 a day of 1200 s is 3 points, allowed within ±0.05.
            Loop.Run(180f);
            // In the open «Жердина» pays 20 a day of 1200 s: 3 in three minutes.
            Assert.InRange(Power.Get(hugin) - before, 2.95f, 3.05f);
        }

        [Fact]
        public void APerchSaysWhyARavenCannotSitAndAPerchedRavenTakesNoOrders()
        {
            _world.Seat(false, 1, 10f);
            ItemDrop.ItemData munin = _world.Seat(true, 1, 10f);
            // Level 0 leaves Munin unable to perch, and the hover gives that reason.
            Trust.SetLevel(munin, 0, 0f);
            PerchView perch = PlacePerch();
            // Another player's Hugin sits on the second seat, as its owner's record reaches this perch.
            _perch.GetComponent<ZNetView>().GetZDO().Set(Perches.SeatKey(1),
                new Perches.Occupant { Level = 1, Pid = 42, Uid = ZDOMan.GetSessionID(), Token = "inga", Name = "Інга" }.Record());
            Assert.Contains("Посадити Муніна <color=#9A9A9A>— ще спить</color>", perch.GetHoverText());
            int shown = MessageHud.Shown.Count;
            // Munin is refused for sleeping and Hugin takes the first seat. After Munin is woken,
            // both seats are full, so he is refused for lack of room.
            perch.Interact(_world.Player, false, true);
            perch.Interact(_world.Player, false, false);
            Trust.SetLevel(munin, 1, 0f);
            Loop.Run(1f);
            Assert.Contains("Посадити Муніна <color=#9A9A9A>— нема місця</color>", perch.GetHoverText());
            perch.Interact(_world.Player, false, true);
            Assert.Equal(new[] { "Мунін: ще спить", "Хугін: летить на жердину за 3 м", "Мунін: нема місця" }, World.MessagesSince(shown));
            World.Radial("Ворони", "Накази");
            // A raven on the perch refuses flight orders with "на жердині".
            Assert.Equal("на жердині", Piece("Лети поруч (Хугін)").SubTitle);
        }
    }
}
