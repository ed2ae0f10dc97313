/*
 * Builds the settings window and tray icon, and sends every on/off request down one path. The main
 * button, tray menu, global hotkey and auto-detect timer all call ApplyAsync, which runs
 * PresenterEngine.SetEnabled on a pool thread and posts the result back to the UI thread. There
 * UpdateUi redraws the button, status card, icons and summary rows from engine state. The shared
 * _busy flag lets only one change run at a time and pauses auto-detect meanwhile. Option switches
 * and their tray twins flip AppSettings fields, save and refresh. Closing only hides the window;
 * ExitApp is the one way out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace SilentPresenter
{
    /// 발표 모드 메인 창.
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Id passed to RegisterHotKey and matched against WParam in WndProc; the same value must
        /// be used to unregister.
        /// </summary>
        private const int HotkeyId = 0x5349;
        private const int WmHotkey = 0x0312;
        private readonly AppSettings _settings;
        private readonly PresenterEngine _engine;

        private readonly StatusCard _statusCard;
        private readonly PillButton _button;
        private readonly CardPanel _optionsCard;
        private readonly RowsCard _rowsCard;
        private readonly System.Windows.Forms.Timer _autoTimer;
        private readonly System.Windows.Forms.Timer _refreshTimer;

        private SwitchRow _switchDnd;
        private SwitchRow _switchMute;
        private SwitchRow _switchBrowser, _switchAwake, _switchAuto, _switchStartup;

        private NotifyIcon _tray;
        private ContextMenuStrip _menu;
        private PictureBox _logo;
        private Image _logoIdle, _logoActive;
        private Icon _iconIdle, _iconActive;

        /// <summary>
        /// True from the start of ApplyAsync until its posted callback runs; while set, further
        /// applies and auto-detect ticks are ignored and the button stays grayed.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set once by ExitApp so OnFormClosing lets the close through instead of hiding to tray,
        /// and so a second ExitApp call returns at once.
        /// </summary>
        private bool _exiting;
        /// <summary>
        /// Consecutive auto-detect ticks that agree on a change; any disagreeing tick resets both
        /// counters to zero.
        /// </summary>
        private int _presentTicks;
        private int _absentTicks;
        /// <summary>
        /// Read only in OnShown, so it must be set before the form is first shown.
        /// </summary>
        public bool StartHidden;

        public MainForm(AppSettings settings, PresenterEngine engine)
        {
            _settings = settings;
            _engine = engine;

            SuspendLayout();
            Text = "발표 모드";
            Font = Theme.Body;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            // Automatic form scaling is off; every bound below is placed explicitly.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;

            // Both icon and logo pairs are built once here and only swapped by reference in
            // UpdateUi, never rebuilt.
            _iconIdle = Icons.Create(false);
            _iconActive = Icons.Create(true);
            _logoIdle = Icons.LoadLogo(false);
            _logoActive = Icons.LoadLogo(true);
            Icon = _iconIdle;

            int pad = Theme.S(20);
            int cw = Theme.S(480);
            // Running vertical cursor: each block is placed at y and then advances it, and the
            // final value becomes the client height.
            int y = Theme.S(16);

            // 헤더
            _logo = new PictureBox
            {
                Image = _logoIdle,
                SizeMode = PictureBoxSizeMode.Zoom,
                Bounds = new Rectangle(pad, y, Theme.S(42), Theme.S(42)),
                BackColor = Color.Transparent
            };
            Controls.Add(_logo);
            int tx = pad + Theme.S(54);
            Controls.Add(MakeLabel("발표 모드", Theme.H1, Theme.TextColor, new Point(tx, y + Theme.S(3))));
            Controls.Add(MakeLabel("발표 중 알림·팝업·소리를 한 번에 끕니다",
                                   Theme.Small, Theme.Muted, new Point(tx, y + Theme.S(33))));
            y += Theme.S(58);

            // 상태 카드
            _statusCard = new StatusCard { Bounds = new Rectangle(pad, y, cw, Theme.S(100)) };
            Controls.Add(_statusCard);
            y += Theme.S(112);

            _button = new PillButton { Bounds = new Rectangle(pad, y, cw, Theme.S(52)) };
            // Requests the opposite of the current engine state, marked as manual so auto-detect
            // will never switch it back off.
            _button.Activated += delegate { ApplyAsync(!_engine.Active, false); };
            Controls.Add(_button);
            y += Theme.S(52) + Theme.S(14);

            // 옵션 카드 (스위치 6개)
            int rowH = Theme.S(58);
            // Sized for six rows: AddRow starts each row at S(8) + index·rowH, leaving S(16) of
            // margin in total.
            _optionsCard = new CardPanel { Bounds = new Rectangle(pad, y, cw, rowH * 6 + Theme.S(16)) };
            Controls.Add(_optionsCard);

            // Each handler flips the stored setting instead of reading the switch, so the switch's
            // initial value must come from that same setting to stay in step.
            _switchDnd     = AddRow(_optionsCard, 0, rowH, "방해 금지 / 집중 지원",
                                    "Windows 알림·토스트를 숨깁니다 (Windows 10은 '집중 지원')",
                                    _settings.DoNotDisturb,
                                    delegate { _settings.DoNotDisturb = !_settings.DoNotDisturb; SaveSettings(); });
            _switchMute    = AddRow(_optionsCard, 1, rowH, "다른 앱 소리 음소거", "발표 중 다른 앱의 알림음을 끕니다",
                                    _settings.MuteAudio,
                                    delegate { _settings.MuteAudio = !_settings.MuteAudio; SaveSettings(); });
            _switchBrowser = AddRow(_optionsCard, 2, rowH, "브라우저 소리 유지 (YouTube 등)",
                                    "Chrome·Edge·Whale·Firefox 소리는 그대로 재생합니다",
                                    _settings.KeepBrowserAudio,
                                    delegate { _settings.KeepBrowserAudio = !_settings.KeepBrowserAudio; SaveSettings(); });
            _switchAwake   = AddRow(_optionsCard, 3, rowH, "화면 보호기·절전 방지", "발표 중 화면이 꺼지지 않습니다",
                                    _settings.KeepAwake,
                                    delegate { _settings.KeepAwake = !_settings.KeepAwake; SaveSettings(); });
            _switchAuto    = AddRow(_optionsCard, 4, rowH, "프레젠테이션 자동 감지",
                                    "슬라이드 쇼·전체 화면 앱을 감지해 자동으로 켭니다",
                                    _settings.AutoDetect,
                                    delegate { _settings.AutoDetect = !_settings.AutoDetect; SaveSettings(); });
            _switchStartup = AddRow(_optionsCard, 5, rowH, "Windows 시작 시 자동 실행", "PC를 켤 때 트레이에서 대기합니다",
                                    _settings.StartWithWindows,
                                    delegate
                                    {
                                        _settings.StartWithWindows = !_settings.StartWithWindows;
                                        // The startup registration is updated before the settings
                                        // are saved, so both follow the new flag.
                                        Startup.SetEnabled(_settings.StartWithWindows);
                                        SaveSettings();
                                    });
            y += _optionsCard.Height + Theme.S(12);

            // 활성화 요약 (현재 무엇을 차단 중인지)
            _rowsCard = new RowsCard { Bounds = new Rectangle(pad, y, cw, Theme.S(172)) };
            Controls.Add(_rowsCard);
            y += _rowsCard.Height + Theme.S(10);

            // 종료
            LinkLabel exit = new LinkLabel();
            exit.Text = "프로그램 종료";
            exit.Font = Theme.Small;
            exit.LinkColor = Theme.Muted;
            exit.ActiveLinkColor = Theme.Blue;
            exit.AutoSize = true;
            exit.BackColor = Color.Transparent;
            exit.Location = new Point(pad, y);
            exit.LinkClicked += delegate { ExitApp(); };
            Controls.Add(exit);
            y += Theme.S(24);

            Label note = new Label();
            note.Text = "우선 순위 알림·앱 자체 팝업·Windows 업데이트 재시작 알림은 차단되지 않습니다." +
                        "\n방해 금지를 적용할 때 설정 앱이 잠깐 실행되며, 적용 후 자동으로 닫힙니다.";
            note.Font = Theme.Tiny;
            note.ForeColor = Theme.Muted;
            note.BackColor = Color.Transparent;
            note.AutoSize = false;
            note.Bounds = new Rectangle(pad, y, cw, Theme.S(38));
            Controls.Add(note);
            y += Theme.S(42);

            // Width is fixed; the height is wherever the layout cursor ended.
            ClientSize = new Size(Theme.S(520), y);

            // 트레이
            SetupTray();

            // 자동 감지 타이머
            _autoTimer = new System.Windows.Forms.Timer();
            // Polls every 1.5 s; because AutoTick needs two agreeing ticks, switching on or off by
            // detection takes about 3 s.
            _autoTimer.Interval = 1500;
            _autoTimer.Tick += delegate { AutoTick(); };
            _autoTimer.Start();

            // 상태 새로고침 (새 앱 감지로 음소거 다시 적용 포함)
            _refreshTimer = new System.Windows.Forms.Timer();
            _refreshTimer.Interval = 15000;
            _refreshTimer.Tick += delegate
            {
                // A failure while reapplying mute is swallowed so UpdateUi still runs; the same
                // tick also refreshes the elapsed time shown.
                try
                {
                    _engine.ReapplyMute();
                }
                catch
                {
                }
                UpdateUi();
            };
            _refreshTimer.Start();

            ResumeLayout();
            // Runs after SetupTray because UpdateUi returns early while _tray is null.
            UpdateUi();
        }

        private Label MakeLabel(string text, Font font, Color color, Point location)
        {
            return new Label
            {
                Text = text, Font = font, ForeColor = color,
                BackColor = Color.Transparent, AutoSize = true, Location = location
            };
        }

        /// <summary>
        /// Places a switch row inside the card by index: the row's top is S(8) + index·rowHeight,
        /// inset by S(2) on each side.
        /// </summary>
        private SwitchRow AddRow(Control parent, int index, int rowHeight, string caption, string description,
                                 bool initial, EventHandler onChanged)
        {
            SwitchRow row = new SwitchRow();
            row.Caption = caption;
            row.Description = description;
            row.Bounds = new Rectangle(Theme.S(2), Theme.S(8) + index * rowHeight,
                                       parent.Width - Theme.S(4), rowHeight);
            row.Checked = initial;
            // The handler is attached only after Checked is set, so assigning the initial value
            // cannot invoke it.
            row.CheckedChanged += onChanged;
            parent.Controls.Add(row);
            return row;
        }

        // ------------------------------------------------------------------ 트레이

        private void SetupTray()
        {
            _menu = new ContextMenuStrip();
            _menu.Font = Theme.Body;
            _menu.BackColor = Color.White;
            _menu.ForeColor = Theme.TextColor;
            _menu.ShowImageMargin = false;
            _menu.ShowCheckMargin = true;
            _menu.Padding = new Padding(0, Theme.S(6), 0, Theme.S(6));
            _menu.DropShadowEnabled = true;
            _menu.RenderMode = ToolStripRenderMode.System;
            _menu.Renderer = new ModernMenuRenderer();
            // The menu is rebuilt on every opening, so status text, elapsed time and check marks
            // always reflect the current state.
            _menu.Opening += delegate { BuildTrayMenu(); };

            _tray = new NotifyIcon();
            _tray.Icon = _iconIdle;
            _tray.Text = "발표 모드";
            _tray.Visible = true;
            _tray.ContextMenuStrip = _menu;
            _tray.DoubleClick += delegate { ShowWindow(); };
        }

        private void BuildTrayMenu()
        {
            // Old items are cleared first; without this, each opening would append a duplicate
            // set.
            _menu.Items.Clear();
            _menu.MinimumSize = new Size(Theme.S(248), 0);

            ToolStripMenuItem title = new ToolStripMenuItem("발표 모드");
            title.Enabled = false;
            title.Font = Theme.SmallBold;
            title.Padding = new Padding(Theme.S(4), Theme.S(2), 0, 0);
            _menu.Items.Add(title);

            // While active, shows time elapsed since the engine's StartedAt, formatted by
            // PresenterEngine.FormatDuration.
            string status = _engine.Active
                ? "발표 모드 켜짐 · " + PresenterEngine.FormatDuration(DateTime.Now - _engine.StartedAt)
                : "대기 중 · 알림 정상";
            ToolStripMenuItem statusItem = new ToolStripMenuItem(status);
            statusItem.Enabled = false;
            statusItem.Font = Theme.Small;
            statusItem.Padding = new Padding(Theme.S(4), 0, 0, Theme.S(4));
            _menu.Items.Add(statusItem);

            _menu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem actionMenu = new ToolStripMenuItem(_engine.Active ? "발표 모드 끄기" : "발표 모드 켜기");
            actionMenu.Font = Theme.SmallBold;
            actionMenu.Padding = new Padding(Theme.S(4), Theme.S(3), 0, Theme.S(3));
            actionMenu.Click += delegate { ApplyAsync(!_engine.Active, false); };
            _menu.Items.Add(actionMenu);

            ToolStripMenuItem open = new ToolStripMenuItem("설정 창 열기");
            open.Padding = new Padding(Theme.S(4), Theme.S(2), 0, Theme.S(2));
            open.Click += delegate { ShowWindow(); };
            _menu.Items.Add(open);

            // 주요 스위치를 빠른 메뉴에서도 표시
            _menu.Items.Add(new ToolStripSeparator());
            // Tray toggles flip the setting and then mirror it into the matching window switch, so
            // the window and the menu agree.
            ToolStripMenuItem dndItem = MakeToggle("방해 금지 / 집중 지원", _settings.DoNotDisturb, delegate
            {
                _settings.DoNotDisturb = !_settings.DoNotDisturb;
                _switchDnd.Checked = _settings.DoNotDisturb;
                SaveSettings();
            });
            _menu.Items.Add(dndItem);

            ToolStripMenuItem muteItem = MakeToggle("다른 앱 소리 음소거", _settings.MuteAudio, delegate
            {
                _settings.MuteAudio = !_settings.MuteAudio;
                _switchMute.Checked = _settings.MuteAudio;
                SaveSettings();
            });
            _menu.Items.Add(muteItem);

            ToolStripMenuItem browserItem = MakeToggle("브라우저 소리 유지", _settings.KeepBrowserAudio, delegate
            {
                _settings.KeepBrowserAudio = !_settings.KeepBrowserAudio;
                _switchBrowser.Checked = _settings.KeepBrowserAudio;
                SaveSettings();
            });
            _menu.Items.Add(browserItem);

            ToolStripMenuItem autoItem = MakeToggle("프레젠테이션 자동 감지", _settings.AutoDetect, delegate
            {
                _settings.AutoDetect = !_settings.AutoDetect;
                _switchAuto.Checked = _settings.AutoDetect;
                SaveSettings();
            });
            _menu.Items.Add(autoItem);

            _menu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem exit = new ToolStripMenuItem("종료");
            exit.Padding = new Padding(Theme.S(4), Theme.S(2), 0, Theme.S(2));
            exit.Click += delegate { ExitApp(); };
            _menu.Items.Add(exit);
        }

        /// <summary>
        /// CheckOnClick is off, so the check mark comes only from isChecked and changes when the
        /// menu is next rebuilt.
        /// </summary>
        private ToolStripMenuItem MakeToggle(string text, bool isChecked, EventHandler onClick)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.Checked = isChecked;
            item.CheckOnClick = false;
            item.Padding = new Padding(Theme.S(4), Theme.S(1), 0, Theme.S(1));
            item.Click += onClick;
            return item;
        }

        /// <summary>
        /// Every option change persists first and then redraws, so the summary rows show the new
        /// setting.
        /// </summary>
        private void SaveSettings()
        {
            _settings.Save();
            UpdateUi();
        }

        // ------------------------------------------------------------------ 창 동작

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // 숨김 시작이면 창을 띄우지 않고 트레이에만 둔다.
            if (StartHidden)
            {
                Hide();
            }
        }

        /// <summary>
        /// Registering here and unregistering in OnHandleDestroyed keeps the hotkey tied to
        /// whichever window handle currently exists.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Ctrl+Alt+P (MOD_ALT | MOD_CONTROL | MOD_NOREPEAT)
            Native.RegisterHotKey(Handle, HotkeyId, 0x4003u, 0x50u);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            Native.UnregisterHotKey(Handle, HotkeyId);
            base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref Message m)
        {
            // WParam carries the id of the hotkey that fired; a match toggles the mode and is not
            // passed on to the base handler.
            if (m.Msg == WmHotkey && m.WParam.ToInt32() == HotkeyId)
            {
                ApplyAsync(!_engine.Active, false);
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close is turned into hide-to-tray; closes from shutdown,
            // Application.Exit or after ExitApp go through.
            if (!_exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Setting Normal after Show restores a minimized window, and Activate brings it to the
        /// front.
        /// </summary>
        public void ShowWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Opens the tray menu at a given screen point without a tray click, rebuilding its items
        /// first.
        /// </summary>
        public void ShowMenuPreview(int x, int y)
        {
            BuildTrayMenu();
            _menu.Show(new Point(x, y));
        }

        private void ExitApp()
        {
            if (_exiting)
            {
                return;
            }
            // Set before Close so OnFormClosing does not cancel the close.
            _exiting = true;
            // Timers stop first so no tick can start an apply while the app is shutting down.
            _autoTimer.Stop();
            _refreshTimer.Stop();
            // A change still running on the pool thread is waited for, so a mode it turns on is
            // seen as active below and turned off again before the process exits.
            while (_busy)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            if (_engine.Active)
            {
                string message;
                // Runs synchronously on the UI thread, unlike ApplyAsync, so the system is
                // restored before the process exits; the message is ignored.
                _engine.SetEnabled(false, false, out message);
            }
            Dnd.Release();
            // The tray icon is hidden before disposal so it does not stay in the notification area
            // after exit.
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
            Close();
            Application.Exit();
        }

        // ------------------------------------------------------------------ 자동 감지

        private void AutoTick()
        {
            // Counters are left untouched while busy or when detection is off.
            if (_busy || !_settings.AutoDetect)
            {
                return;
            }

            string reason;
            bool presenting = FullScreenDetector.IsPresenting(out reason);
            if (presenting && !_engine.Active)
            {
                // Needs two presenting ticks in a row while off: first tick sets the count to 1,
                // second reaches 2, resets it and turns the mode on as automatic.
                _presentTicks++;
                _absentTicks = 0;
                if (_presentTicks >= 2)
                {
                    _presentTicks = 0;
                    Log.Write("전체 화면 감지: " + reason);
                    ApplyAsync(true, true);
                }
            }
            else if (!presenting && _engine.Active && _engine.AutoActive)
            {
                _absentTicks++;
                _presentTicks = 0;
                if (_absentTicks >= 2)
                {
                    _absentTicks = 0;
                    ApplyAsync(false, true);
                }
            }
            else
            {
                // Any other combination, such as presenting while already active, breaks the
                // streak, so the two ticks must be consecutive.
                _presentTicks = 0;
                _absentTicks = 0;
            }
        }

        // ------------------------------------------------------------------ 적용 / 표시 갱신

        private void ApplyAsync(bool enable, bool byAuto)
        {
            // Ignored while another change runs or when the engine is already in the requested
            // state.
            if (_busy || enable == _engine.Active)
            {
                return;
            }
            _busy = true;

            // The card keeps the current state's look during the change; only the texts announce
            // the transition.
            _statusCard.Active = _engine.Active;
            _statusCard.SetText(enable ? "발표 모드 준비 중" : "원래 상태로 되돌리는 중",
                                enable ? "알림을 끄는 중입니다. 설정 앱이 잠깐 열릴 수 있습니다."
                                       : "음소거·방해 금지를 되돌리는 중입니다.");
            _button.Grayed = true;
            _button.Text = enable ? "켜는 중…" : "끄는 중…";
            _button.Invalidate();

            // SetEnabled runs off the UI thread so the window stays responsive while it works; all
            // UI updates are posted back with BeginInvoke.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string message;
                bool ok = _engine.SetEnabled(enable, byAuto, out message);
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        // _busy is cleared on the UI thread before UpdateUi, so the redraw shows
                        // the final state and re-enables the button.
                        _busy = false;
                        _engine.LastMessage = message;
                        UpdateUi();
                        // A warning appears only when SetEnabled reports failure and the window
                        // handle still exists to own the box.
                        if (!ok && IsHandleCreated)
                        {
                            MessageBox.Show(this, message, "발표 모드", MessageBoxButtons.OK,
                                            MessageBoxIcon.Warning);
                        }
                    });
                }
                catch
                {
                }
            });
        }

        private void UpdateUi()
        {
            // Returns early until the controls and tray exist.
            if (_button == null || _statusCard == null || _rowsCard == null || _tray == null) { return; }

            bool active = _engine.Active;
            _button.Text = active ? "발표 모드 끄기 (원래대로)" : "발표 모드 시작";
            _button.Danger = active;
            _button.Grayed = _busy;
            _button.Invalidate();

            _statusCard.Active = active;
            // While busy, the transitional texts set by ApplyAsync are left in place.
            if (!_busy)
            {
                if (active)
                {
                    string elapsed = PresenterEngine.FormatDuration(DateTime.Now - _engine.StartedAt);
                    _statusCard.SetText("발표 모드 켜짐",
                                        _engine.AutoActive ? "프레젠테이션을 감지해 자동으로 켰습니다 · " + elapsed
                                                           : "알림·소리·절전을 차단하고 있습니다 · " + elapsed);
                }
                else
                {
                    _statusCard.SetText("발표 모드 꺼짐", "지금은 평소처럼 알림이 표시됩니다.");
                }
            }

            // The same icon serves the tray and the window, so both always show the same state.
            Icon trayIcon = active ? _iconActive : _iconIdle;
            _tray.Icon = trayIcon;
            _tray.Text = active ? "발표 모드 · 켜짐" : "발표 모드";
            Icon = trayIcon;
            if (_logo != null)
            {
                Image logoImage = active ? _logoActive : _logoIdle;
                // The image is assigned only when it changes, so periodic refreshes do not reset
                // the picture box.
                if (!ReferenceEquals(_logo.Image, logoImage))
                {
                    _logo.Image = logoImage;
                }
            }

            // DndKnownState may be unknown or may throw; either way the value stays null and only
            // a definite true counts as on.
            bool? dndState = null;
            try
            {
                dndState = _engine.DndKnownState;
            }
            catch
            {
            }

            // 활성화 요약
            List<RowsCard.Row> rows = new List<RowsCard.Row>();
            // While inactive, the DnD and mute rows show a dash; the browser row always reflects
            // the setting because it applies regardless of state.
            if (active)
            {
                bool dndOn = dndState == true;
                rows.Add(MakeRow("방해 금지 / 집중 지원", dndOn ? "켜짐" : "꺼짐", dndOn));
                rows.Add(MakeRow("다른 앱 소리",
                                 _engine.MuteApplied ? "음소거 (" + _engine.MutedCount + "개 앱)" : "켜짐",
                                 _engine.MuteApplied));
            }
            else
            {
                rows.Add(MakeRow("방해 금지 / 집중 지원", "—", false));
                rows.Add(MakeRow("다른 앱 소리", "—", false));
            }
            rows.Add(MakeRow("브라우저 소리", _settings.KeepBrowserAudio ? "유지" : "함께 음소거",
                             _settings.KeepBrowserAudio));
            // Awake and presentation rows are highlighted only when the engine is active and that
            // part was actually applied.
            rows.Add(MakeRow("화면 보호기·절전",
                             active ? (_engine.AwakeApplied ? "방지 중" : "해제") : "—",
                             active && _engine.AwakeApplied));
            rows.Add(MakeRow("프레젠테이션 설정",
                             active ? (_engine.PresentationApplied ? "적용 중" : "해제") : "—",
                             active && _engine.PresentationApplied));
            _rowsCard.SetRows(rows);
        }

        private static RowsCard.Row MakeRow(string label, string value, bool highlight)
        {
            return new RowsCard.Row { Label = label, Value = value, Highlight = highlight };
        }
    }
}
