/*
 * Each test opens its own Phone and drives the app with launcher commands such as tap, drag, wait,
 * pad N and bt, then checks the text screen, the console output or a saved file. The shared steps
 * build on each other: mainPage backs out of the device page the start opens, connected taps Pad1
 * there and returns, and play adds a Play tap and waits for the pad's first start command. Waits
 * get generous limits because the simulated pads answer after delays and the app's timers run in
 * real time.
 */
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace Massage.Tests
{
    /// <summary>The jobs, each from the start, through the launcher as a user runs the app.</summary>
    public class JobTests
    {
        /// <summary>
        /// Carriage returns are dropped first, so expected parts written with \n match output whose
        /// lines end in \r\n; on a miss the whole text goes into the failure message to show what
        /// was there instead.
        /// </summary>
        static void Shows(string part, string text)
        {
            if (!text.Replace("\r", "").Contains(part)) throw new Xunit.Sdk.XunitException("expected " + part + " in:\n" + text);
        }

        /// <summary>
        /// Same line-ending handling as Shows, but it fails when the part is present.
        /// </summary>
        static void ShowsNot(string part, string text)
        {
            if (text.Replace("\r", "").Contains(part)) throw new Xunit.Sdk.XunitException("did not expect " + part + " in:\n" + text);
        }

        /// <summary>The main page, once the device page that the start opens is back.</summary>
        static void mainPage(Phone phone)
        {
            // The scan's log line comes once the device page is up; only then does back lead to
            // the main page.
            phone.WaitFor("StartScanDevice");
            phone.Do("back");
        }

        /// <summary>Pad 1 connected from the device page, then back on the main page.</summary>
        static void connected(Phone phone)
        {
            // Waits for the listing before tapping the pad's name.
            phone.ScreenWith("Pad1@TouchRob");
                phone.Do("tap \"Pad1@TouchRob\"");
            // OnConnect  None is logged once the connection succeeded; the simulated pad answers a
            // connect only after 500 ms.
            phone.WaitFor("OnConnect  None");
            // The half-second pause lets the main page settle before the caller taps on it.
            phone.Do("back", "wait 0.5");
        }

        static void play(Phone phone)
        {
            connected(phone);
            phone.Do("tap Play");
            // By the pad's command form b{mode}{level}00, b0000 is mode 0 at the lowest level.
            phone.WaitFor("[pad 1] got b0000");
        }

        [Fact]
        public void StartOpensTheDevicePageAndGoesBackToTheMainPage()
        {
            using (var phone = new Phone()) {
                phone.WaitFor("StartScanDevice");
                var devices = phone.Screen();
                // The device page comes first, and its status bar colour differs from the main
                // page's (#E9516C below), so the colours tell the pages apart.
                Shows("== DeviceListPage  status bar #679E84", devices);
                Shows("ScanningText \"Searching for your device\"", devices);
                phone.Do("tap btn_back_normal.png");
                var main = phone.Screen();
                var output = phone.Output;
                // The log order checks that the splash screen starts before the main activity, and
                // that OnStart precedes the first scan.
                Assert.True(output.IndexOf("SplashScreen started") < output.IndexOf("MainActivity started"));
                Assert.True(output.IndexOf("OnStart==========") < output.IndexOf("StartScanDevice"));
                Shows("== NewMainPage  status bar #E9516C", main);
                Shows("ModeButton \"Mode\"", main);
                // The timer starts at 15 minutes.
                Shows("Mintue \"15\"", main);
            }
        }

        [Fact]
        public void ScanListsThePadsAlone()
        {
            using (var phone = new Phone()) {
                var screen = phone.ScreenWith("Pad2@TouchRob");
                // The \n-joined part checks that status, icon and name follow each other in
                // drawing order; Headset-7, the third nearby device, must not be listed.
                Shows("- \"Not connected\"\n  - image=icon_torrilio.png\n  - \"Pad1@TouchRob\"", screen);
                Shows("\"Pad2@TouchRob\"", screen);
                ShowsNot("Headset", screen);
            }
        }

        [Fact]
        public void ScanWithNoPadWarnsAndItsRetryScansAgain()
        {
            using (var phone = new Phone()) {
                // With both pads away no device is found, and the warning comes within 20 s;
                // bringing pad 1 near before OK lets the retried scan find it.
                phone.Do("pad 1 away", "pad 2 away");
                phone.WaitFor("[dialog] Connection timed out", 20);
                phone.Do("pad 1 near", "ok");
                phone.ScreenWith("\"Pad1@TouchRob\"");
            }
        }

        [Fact]
        public void BluetoothOffAsksToEnableItAndItsOkScans()
        {
            using (var phone = new Phone()) {
                // Bluetooth is off for 3 s, the app asks to enable it, and OK turns it on, as the
                // system line in the output confirms.
                phone.Do("bt off", "wait 3");
                phone.WaitFor("[dialog] \"An app wants to turn on Bluetooth\" [Allow] [Deny]");
                phone.Do("ok");
                phone.ScreenWith("\"Pad1@TouchRob\"");
                Shows("[system] Bluetooth on", phone.Output);
            }
        }

        [Fact]
        public void ConnectShowsTheSuccessAndATapOnTheConnectedPadDisconnectsIt()
        {
            using (var phone = new Phone()) {
                phone.ScreenWith("Pad1@TouchRob");
                phone.Do("tap \"Pad1@TouchRob\"");
                // Connecting shows at once because the pad answers a connect only after 500 ms.
                Shows("\"Connecting\"", phone.Screen());
                phone.WaitFor("OnConnect  None");
                var screen = phone.ScreenWith("Battery 80%");
                // 80% is pad 1's fixed battery level in the simulation; the tick icon ends the
                // connected row.
                Shows("- \"Connected\"\n  - image=icon_torrilio.png\n  - \"Pad1@TouchRob\"\n  - \"Battery 80%\"\n  - image=icon_tick.png", screen);
                Shows("Result \"Connected\"", screen);
                phone.Do("tap \"Pad1@TouchRob\"");
                // A second tap on the connected pad asks to disconnect; OK then removes the
                // Connected status.
                phone.WaitFor("[dialog] \"Disconnect this device?\" [OK] [Cancel]");
                phone.Do("ok", "wait 0.5");
                ShowsNot("- \"Connected\"", phone.Screen());
            }
        }

        [Fact]
        public void ConnectingAnotherPadDisconnectsTheFirst()
        {
            using (var phone = new Phone()) {
                phone.ScreenWith("Pad1@TouchRob");
                phone.Do("tap \"Pad1@TouchRob\"");
                phone.WaitFor("OnConnect  None");
                phone.Do("tap \"Pad2@TouchRob\"");
                // Pad 2 reports 65%; the absence of 80% shows that pad 1 no longer has a connected
                // row.
                var screen = phone.ScreenWith("Battery 65%");
                Shows("- \"Connected\"\n  - image=icon_torrilio.png\n  - \"Pad2@TouchRob\"", screen);
                ShowsNot("Battery 80%", screen);
            }
        }

        [Fact]
        public void ConnectToAPadAwayTimesOutAndOffersARetry()
        {
            using (var phone = new Phone()) {
                phone.ScreenWith("Pad1@TouchRob");
                // The pad is away before the tap, so the connect is never answered and times out
                // within 20 s; bringing it near and then Retry connects.
                phone.Do("pad 1 away", "tap \"Pad1@TouchRob\"");
                phone.WaitFor("OnConnect  TimeOut", 20);
                phone.WaitFor("[dialog] Connection timed out: \"Please check that the device is switched on and nearby\" [Retry] [Cancel]");
                phone.Do("pad 1 near", "ok");
                phone.WaitFor("OnConnect  None");
            }
        }

        [Fact]
        public void PlayNeedsAConnectedPad()
        {
            using (var phone = new Phone()) {
                mainPage(phone);
                // No pad is connected, so Play only warns, and no start command (got b) may reach
                // any pad.
                phone.Do("tap Play");
                phone.WaitFor("[dialog] \"Please connect a device\" [OK]");
                ShowsNot("got b", phone.Output);
            }
        }

        [Fact]
        public void SessionCountsDownAndStopSendsTheStop()
        {
            using (var phone = new Phone()) {
                play(phone);
                // After 2.5 s of a 15-minute session the display reads 14 minutes and about 57
                // seconds (15:00 − 2.5 s = 14:57.5); the range 55 to 58 allows for the time that
                // play and the screen read take.
                phone.Do("wait 2.5");
                var screen = phone.Screen();
                // Play is hidden (opacity 0) while working and the web view got play(); after
                // Stop, the Stop button is hidden in turn.
                Shows("Play opacity=0", screen);
                Shows("Mintue \"14\"", screen);
                Assert.Matches("Second \"5[5-8]\"", screen);
                Shows("script=play();", screen);
                phone.Do("tap Stop");
                phone.WaitFor("[pad 1] got s0000");
                Shows("Stop opacity=0", phone.Screen());
            }
        }

        [Fact]
        public void AOneMinuteSessionStopsByItself()
        {
            using (var phone = new Phone()) {
                connected(phone);
                // The drag brings the minute picker to 1, as OnTimeChanged 1 confirms.
                phone.Do("drag MintuePicker 0 420");
                phone.WaitFor("OnTimeChanged 1");
                phone.Do("tap Play");
                phone.WaitFor("[pad 1] got b0000");
                // 65 s covers the 60 s session plus slack; the pad gets s0000 when the countdown
                // ends, leaving 00 seconds.
                phone.WaitFor("[pad 1] got s0000", 65);
                Shows("Second \"00\"", phone.Screen());
            }
        }

        [Fact]
        public void APadOffTheSkinStopsTheSession()
        {
            using (var phone = new Phone()) {
                play(phone);
                // Off the skin, the pad notifies DRP; the app warns and sends the stop.
                phone.Do("pad 1 off-skin");
                phone.WaitFor("[dialog] \"The pad has left the skin\" [OK]");
                phone.WaitFor("[pad 1] got s0000");
            }
        }

        [Fact]
        public void ModeListTogglesTheModeAndSendsItWhileWorking()
        {
            using (var phone = new Phone()) {
                play(phone);
                // AddButton first raises the level to 2 (b0100), then ModeButton opens the list
                // with mode3 and its back entry.
                phone.Do("tap AddButton", "tap ModeButton", "wait 0.5");
                var list = phone.Screen();
                Shows("mode3 \"Acupuncture\"", list);
                Shows("modeBack", list);
                // Choosing mode 3 sends b3000, with the level back at digit 0, shown as 1; the web
                // view switches to the page titled jp and plays again, and the list closes.
                phone.Do("tap mode3");
                phone.WaitFor("[pad 1] got b3000");
                phone.Do("wait 0.5");
                var screen = phone.Screen();
                Shows("web=page \"jp\" script=play();", screen);
                Shows("LevelCursorLabel \"1\"", screen);
                ShowsNot("mode3", screen);
            }
        }

        [Fact]
        public void LevelButtonsAndDragStayBetweenOneAndTen()
        {
            using (var phone = new Phone()) {
                play(phone);
                // Level labels run 1 to 10 for digits 0 to 9: SubButton at level 1 stays there,
                // and two AddButtons reach 3, sent as b0200.
                phone.Do("tap SubButton", "tap AddButton", "tap AddButton");
                phone.WaitFor("[pad 1] got b0200");
                var screen = phone.Screen();
                Shows("LevelCursorLabel \"3\"", screen);
                // At level 3, Dot1w is drawn in full and Dot2w is hidden; the \n after Dot1w means
                // no opacity follows it.
                Shows("Dot1w\n", screen);
                Shows("Dot2w opacity=0", screen);
                // The long drag stops at the top level: digit 9, shown as 10.
                phone.Do("drag LevelBar 300 0");
                phone.WaitFor("[pad 1] got b0900");
                Shows("LevelCursorLabel \"10\"", phone.Screen());
            }
        }

        [Fact]
        public void TimePickerKeepsTheSecondsLeftWhileWorking()
        {
            using (var phone = new Phone()) {
                play(phone);
                // After 3 s the seconds read about 57; swiping the picker down changes only the
                // minutes, to 4 to 6, while the seconds stay at 54 to 57.
                phone.Do("wait 3", "swipe MintuePicker down");
                phone.WaitFor("OnTimeChanged");
                var screen = phone.Screen();
                Assert.Matches("Mintue \"0[4-6]\"", screen);
                Assert.Matches("Second \"5[4-7]\"", screen);
            }
        }

        [Fact]
        public void SideMenuLeadsToEachPageAndItsBackButtonReturns()
        {
            using (var phone = new Phone()) {
                mainPage(phone);
                phone.Do("tap MenuButton", "wait 0.5");
                Shows("Lang \"Language\"", phone.Screen());
                // Each item pairs a menu entry's name with the page it must open, split on the
                // colon; each page's back button must return to NewMainPage before the next entry
                // is tried.
                foreach (var item in new[] { "Device:DeviceListPage", "FAQ:FAQPage", "Feedback:Feedback", "About:AboutPage", "Lang:LanguageSetting" }) {
                    var parts = item.Split(':');
                    phone.Do("tap " + parts[0], "wait 0.3");
                    Shows("== " + parts[1], phone.Screen());
                    phone.Do("tap btn_back_normal.png", "wait 0.3");
                    Shows("== NewMainPage", phone.Screen());
                }
                // Dragging the menu 200 to the left closes it, so its Language entry is gone.
                phone.Do("drag Menu -200 0", "wait 0.5");
                ShowsNot("Lang \"Language\"", phone.Screen());
            }
        }

        [Fact]
        public void ALostPadIsReconnectedAndTheSessionResumes()
        {
            using (var phone = new Phone()) {
                play(phone);
                // The output's length before the drop is passed to WaitFor, so the b0000 that play
                // already logged is not counted; the trailing \n keeps a longer command from
                // matching.
                int before = phone.Output.Length;
                phone.Do("pad 1 drop", "wait 0.5");
                // Half a second after the drop, the page shows Reconnecting; within 5 s the app
                // reconnects and sends the start again, and Play stays hidden because the session
                // goes on.
                Shows("SendActivityLabel \"Reconnecting\"", phone.Screen());
                phone.WaitFor("reconnect success", 5);
                phone.WaitFor("[pad 1] got b0000\n", 5, before);
                phone.Do("wait 0.5");
                var screen = phone.Screen();
                Shows("ReconnectResult \"Connected\"", screen);
                Shows("Play opacity=0", screen);

                // The same drop with the app in the background is logged with on screen lock, and
                // the pad is still started again.
                phone.Do("home", "wait 0.5");
                before = phone.Output.Length;
                phone.Do("pad 1 drop");
                phone.WaitFor("reconnect success   on screen lock", 5);
                phone.WaitFor("[pad 1] got b0000\n", 5, before);
            }
        }

        [Fact]
        public void APadAwayForThirtySecondsOffersToTryAgain()
        {
            using (var phone = new Phone()) {
                play(phone);
                // The pad is away and then dropped, so the reconnect fails by time-out, awaited
                // for up to 40 s; bringing it near and then Retry reconnects and restarts the pad.
                phone.Do("pad 1 away", "pad 1 drop");
                phone.WaitFor("reconnect fail, time out", 40);
                phone.WaitFor("[dialog] Connection timed out: \"Please check that the device is switched on and nearby\" [Retry] [Cancel]");
                int before = phone.Output.Length;
                phone.Do("pad 1 near", "ok");
                phone.ScreenWith("SendActivityLabel \"Reconnecting\"");
                phone.WaitFor("reconnect success", 20);
                phone.WaitFor("[pad 1] got b0000\n", 5, before);
                Shows("ReconnectResult \"Connected\"", phone.Screen());
            }
        }

        [Fact]
        public void BluetoothOffStopsTheSessionAndAsksToSwitchItOn()
        {
            using (var phone = new Phone()) {
                play(phone);
                // The test expects the pad to get the stop and the app to ask for Bluetooth back.
                phone.Do("bt off");
                phone.WaitFor("[pad 1] got s0000");
                phone.WaitFor("[dialog] \"Please switch Bluetooth on\" [OK] [Deny]");
            }
        }

        [Fact]
        public void FaqTabsLoadTheirPagesAndLeavingSavesTheLogSwitch()
        {
            using (var phone = new Phone()) {
                mainPage(phone);
                phone.Do("tap MenuButton", "tap FAQ", "wait 0.3");
                // The first FAQ tap opens the manual_en page and a second one switches to faq_en.
                Shows("webview web=page \"manual_en\"", phone.Screen());
                phone.Do("tap FAQ", "wait 0.3");
                Shows("webview web=page \"faq_en\"", phone.Screen());
                // Leaving the page and going home triggers OnSleep, after which setting.txt must
                // hold the log switch as true.
                phone.Do("tap btn_back_normal.png", "home");
                phone.WaitFor("OnSleep==========");
                Shows("\"UseNewReconnectCode\":true", phone.File("setting.txt"));
            }
        }

        [Fact]
        public void LogConsoleServesItsPageAndTheLog()
        {
            using (var phone = new Phone()) {
                phone.Do("wait 2");
                phone.WaitFor("StartScanDevice");
                using (var web = new WebClient()) {
                    Shows("<pre id=\"log\">", web.DownloadString("http://127.0.0.1:8080/"));
                    Shows("OnStart==========", web.DownloadString("http://127.0.0.1:8080/log"));
                    phone.Do("back", "tap AddButton");
                    phone.WaitFor("AddLevel");
                    Shows("AddLevel", web.DownloadString("http://127.0.0.1:8080/log"));
                }
            }
        }

        [Fact]
        public void AboutShowsThePackageVersion()
        {
            using (var phone = new Phone()) {
                mainPage(phone);
                phone.Do("tap MenuButton", "tap About", "wait 0.3");
                // The version shown is V1.0.
                Shows("Version \"V1.0\"", phone.Screen());
            }
        }

        [Fact]
        public void LanguageChosenIsAppliedSavedAndKeptAtTheNextStart()
        {
            string storage;
            using (var phone = new Phone()) {
                // The storage is kept so that a second Phone starts on the same saved files with
                // an English device locale; the saved zh choice must still win over the locale.
                storage = phone.Storage;
                mainPage(phone);
                phone.Do("tap MenuButton", "tap Lang", "tap \"简体中文\"", "tap Apply", "wait 0.3");
                Shows("Title \"语言切换\"", phone.Screen());
                phone.Do("tap btn_back_normal.png", "wait 0.3");
                Shows("ModeButton \"模式\"", phone.Screen());
                Shows("\"language\":\"zh\",\"languageChanged\":true", phone.File("setting.txt"));
            }
            using (var phone = new Phone(storage, "en_US.UTF-8")) {
                phone.ScreenWith("Title \"连接设备\"");
            }
        }

        [Fact]
        public void WithNoChoiceTheDevicesLanguageIsUsed()
        {
            // With no saved choice, a zh_CN device locale gives Chinese labels.
            using (var phone = new Phone(lang: "zh_CN.UTF-8")) {
                mainPage(phone);
                Shows("TimeText \"时间\"", phone.Screen());
            }
        }

        [Fact]
        public void HomeSavesTheSettingsAndTheLogHoldsThisRunAlone()
        {
            string storage;
            using (var phone = new Phone()) {
                storage = phone.Storage;
                phone.WaitFor("StartScanDevice");
                phone.Do("home");
                phone.WaitFor("OnSleep==========");
                Shows("\"language\":\"en\"", phone.File("setting.txt"));
                Shows("OnStart==========", phone.File("output.log"));
            }
            // The second run on the same storage has a log without OnSleep, so each start begins a
            // new log.
            using (var phone = new Phone(storage)) {
                phone.Do("wait 2");
                phone.WaitFor("StartScanDevice");
                ShowsNot("OnSleep", phone.File("output.log"));
            }
        }

        [Fact]
        public void BackOnTheMainPageSendsTheAppToTheBackground()
        {
            using (var phone = new Phone()) {
                mainPage(phone);
                // Back on the main page sends the app to the background (OnSleep); open brings it
                // back (OnResume).
                phone.Do("back");
                phone.WaitFor("[system] app in the background");
                phone.WaitFor("OnSleep==========");
                phone.Do("open");
                phone.WaitFor("OnResume==========");
            }
        }

        [Fact]
        public void ARefusedWriteIsQueuedAndOnlyTheNewestIsSent()
        {
            using (var phone = new Phone()) {
                play(phone);
                // With the pad away, three taps make the writes b0100, b0200 and b0300, and b0300
                // is logged as refused (False). After near, b0300 arrives and b0200 never does,
                // while b0100 must also have reached the pad.
                phone.Do("pad 1 away", "tap AddButton", "tap AddButton", "tap AddButton");
                phone.WaitFor("b0300    False");
                phone.Do("pad 1 near");
                phone.WaitFor("[pad 1] got b0300");
                Shows("[pad 1] got b0100", phone.Output);
                ShowsNot("[pad 1] got b0200", phone.Output);
            }
        }
    
        [Fact]
        public void FeedbackIsSentOnlyWhenFilledAndReachesTheMailServer()
        {
            // The temporary file's path is given to MailServer, and the test reads the mail from
            // that file.
            var mailbox = Path.GetTempFileName();
            using (new MailServer(mailbox))
            using (var phone = new Phone()) {
                mainPage(phone);
                phone.Do("tap MenuButton", "tap Feedback", "type Contact me@example.org", "tap Commit", "wait 0.3");
                // With only the contact filled, the Send button stays grey #808080; once a body is
                // typed too, it turns #F8AC48.
                Shows("Commit \"Send\" bg=#808080", phone.Screen());
                phone.Do("type Body the pad is great", "wait 0.3");
                Shows("Commit \"Send\" bg=#F8AC48", phone.Screen());
                phone.Do("tap Commit");
                // Until polls the mailbox every 50 ms and throws TimeoutException after 10 s.
                AppInProcess.Until(() => File.ReadAllText(mailbox).Contains("the pad is great"), 10);
                phone.Do("wait 0.5");
                Shows("Result \"Sent\"", phone.Screen());
                var mail = File.ReadAllText(mailbox);
                Shows("Subject: feedback --", mail);
                Shows("me@example.org", mail);
                Shows("the pad is great", mail);
            }
        }

        [Fact]
        public void FeedbackWithNoMailServerShowsTheFailure()
        {
            using (var phone = new Phone()) {
                mainPage(phone);
                phone.Do("tap MenuButton", "tap Feedback", "type Contact me@example.org", "type Body hello", "tap Commit");
                // With no mail server running, the send fails; the test waits for an Exception in
                // the output, then expects Sending failed on the page.
                phone.WaitFor("Exception", 10);
                phone.Do("wait 0.5");
                Shows("Result \"Sending failed\"", phone.Screen());
            }
        }
    }
}
