/*
 * Reads and switches the system do-not-disturb setting by finding its control through UI
 * Automation and driving it with automation patterns. Every public entry point takes one shared
 * lock. Each searches the whole desktop for a matching toggle or radio/list choice. When nothing
 * is found and launching is allowed, it opens the notifications settings page, records the new
 * settings processes, pushes their windows off-screen and polls until the control appears. The
 * list of launched processes is the shared state: SetState always closes them when it finishes,
 * GetState leaves them for Release to close, and TryGetState and ProbeLines never launch anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Automation;

namespace SilentPresenter {
    // Windows 11 알림 센터의 '방해 금지' 스위치는 설정 앱의 UI 자동화로 조작합니다.
    // 설정이 이미 준비돼 있으면 위치를 움직이지 않고, 그렇지 않을 때만 설정 앱을 띄워 창 좌표를 잠시 화면 밖으로 옮깁니다.
    static class Dnd {
        // Windows 10 은 '방해 금지' 대신 '집중 지원'이라는 이름이며, 각 항목은 라디오 버튼입니다.
        static readonly string[] FocusNameHints = { "방해 금지", "집중 지원", "do not disturb", "focus assist", "quiet hours" };
        // 라디오 버튼 이름은 '알림이 실제로 어떻게 처리되는지'로 붙습니다. 발표 후 복원할 때는
        // '우선 순위만 허용(알람)'이 아니라, 켜기 전의 '끄기'로 되돌리는 것이 의도입니다.
        static readonly string[] AlarmsNameHints = { "알람만", "alarms only" };
        /// <summary>
        /// Off hints are matched as a whole name or a leading word rather than as substrings, so a
        /// short hint like "off" does not catch names that merely contain those letters.
        /// </summary>
        static readonly string[] OffNameHints = { "끄기", "off", "사용 안 함", "not now" };
        /// <summary>
        /// Opened through the shell when no control is on screen, so the later search looks at the
        /// notifications page of the settings app.
        /// </summary>
        const string SettingsUri = "ms-settings:notifications";
        /// <summary>
        /// Used as a lookup by automation id only after no ToggleSwitch whose name carries a focus
        /// hint was found.
        /// </summary>
        const string Win11ToggleId = "SystemSettings_Notifications_QuietHours_MuteNotification_Enabled_ToggleSwitch";

        /// <summary>
        /// Serialises every public entry point so searches, writes and the Spawned list are never
        /// used by two threads at once.
        /// </summary>
        static readonly object Sync = new object();
        /// <summary>
        /// Settings processes launched here; TrackSpawned fills it and KillSpawned empties it.
        /// </summary>
        static readonly List<SpawnedSettings> Spawned = new List<SpawnedSettings>();

        /// <summary>
        /// The start time is kept with the id so a later kill can tell the launched process from an
        /// unrelated one that reused the same id.
        /// </summary>
        sealed class SpawnedSettings {
            public int Id;
            public DateTime StartTime;
        }

        // 설정 창을 새로 띄우지 않고 상태를 읽습니다.
        public static bool? TryGetState() {
            lock (Sync) {
                var target = FindFocus();
                // Null covers both cases: no control is on screen, or the found control's state
                // cannot be read.
                return target.Found ? ReadState(target) : null;
            }
        }

        /// <summary>
        /// Unlike TryGetState this may launch the settings app, and any process it launches keeps
        /// running until Release or the next SetState closes it.
        /// </summary>
        public static bool? GetState() {
            lock (Sync) {
                var target = EnsureReady(true);
                return target == null ? null : ReadState(target);
            }
        }

        /// <summary>
        /// Returns true when the state already matches or is confirmed after a write, and false
        /// with error filled in otherwise.
        /// </summary>
        public static bool SetState(bool enabled, out string error) {
            lock (Sync) {
                try {
                    error = null;
                    var target = EnsureReady(true);
                    // Up to three passes, each one reading, writing, waiting and re-reading; the
                    // loop ends early when no control could be found.
                    for (int attempt = 0; attempt < 3 && target != null; attempt++) {
                        try {
                            var current = ReadState(target);
                            // An unknown (null) state falls through to a write, so a choice layout
                            // with neither known option selected still gets set.
                            if (current.HasValue && current.Value == enabled) return true;
                            if (!WriteState(target, enabled)) {
                                error = "방해 금지 스위치를 조작할 수 없습니다.";
                                return false;
                            }
                            // Gives the settings UI time to reflect the change before it is read
                            // again to confirm.
                            System.Threading.Thread.Sleep(450);
                            var next = ReadState(target);
                            if (next.HasValue && next.Value == enabled) return true;
                        } catch (Exception e) {
                            Log.Write("방해 금지 토글 실패(시도 " + (attempt + 1) + "): " + e.Message);
                            System.Threading.Thread.Sleep(300);
                        }
                        // Finds the control again, launching settings if needed, so the next pass
                        // works on a freshly found element.
                        target = EnsureReady(true);
                    }
                    // Reached when all passes end without a confirmed match or when no control was
                    // found at all.
                    error = "설정 앱에서 '방해 금지'(Windows 10은 '집중 지원') 스위치를 찾지 못했습니다.";
                    return false;
                } finally {
                    // Runs on every exit path, including the early returns, so settings processes
                    // launched during this call are closed.
                    KillSpawned();
                }
            }
        }

        /// <summary>
        /// Each diagnostic becomes one text line, and a failure is added as a last line instead of
        /// being thrown. Nothing here launches the settings app.
        /// </summary>
        public static List<string> ProbeLines() {
            var lines = new List<string>();
            lock (Sync) {
                try {
                    var root = AutomationElement.RootElement;
                    // Checked apart from FindFocus so the output shows whether the automation id
                    // exists even when a name-based control was picked first.
                    var byAutomationId = root.FindFirst(TreeScope.Descendants,
                        new PropertyCondition(AutomationElement.AutomationIdProperty, Win11ToggleId));
                    lines.Add("[자동화ID] " + (byAutomationId == null ? "없음" : "있음 · 이름=" + SafeName(byAutomationId)));

                    var target = FindFocus();
                    lines.Add("[이름 기반] " + (target.Found ? target.Describe() + " · 이름=" + SafeName(target.Element) : "없음"));
                    bool? current = target.Found ? ReadState(target) : null;
                    lines.Add("[현재 상태] " + (!current.HasValue ? "확인 불가" : (current.Value ? "켜짐" : "꺼짐")));
                    lines.Add("[운영체제] " + WinVersion.Name + " (빌드 " + WinVersion.Build + ")");
                    lines.Add("[예비 수단] 레지스트리 알림 차단 " + (ToastSwitch.IsBlocked() ? "적용됨" : "해제됨"));
                } catch (Exception e) {
                    lines.Add("진단 실패: " + e.Message);
                }
            }
            return lines;
        }

        public static void Release() {
            // Closes settings processes that GetState left running.
            lock (Sync) KillSpawned();
        }

        /// <summary>
        /// Reading Current can throw once the element has disappeared; that case and a null name
        /// both become an empty string.
        /// </summary>
        static string SafeName(AutomationElement element) {
            try { return element.Current.Name ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Case-insensitive substring test; a toggle named "Do Not Disturb" matches the hint "do
        /// not disturb". Null or empty names never match.
        /// </summary>
        static bool ContainsHint(string name, string[] hints) {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (var hint in hints) {
                if (name.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// The trimmed name must equal a hint or begin with it followed by a space: "Off" and "Off
        /// now" match "off", but "Office" does not.
        /// </summary>
        static bool EqualsHint(string name, string[] hints) {
            if (string.IsNullOrEmpty(name)) return false;
            var trimmed = name.Trim();
            foreach (var hint in hints) {
                if (string.Equals(trimmed, hint, StringComparison.OrdinalIgnoreCase)) return true;
                if (trimmed.StartsWith(hint + " ", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when the pattern is unsupported, is not of type T, or the query throws, so
        /// callers need only a null check.
        /// </summary>
        static T GetPattern<T>(AutomationElement element, AutomationPattern pattern) where T : class {
            try {
                object o;
                if (element.TryGetCurrentPattern(pattern, out o)) return o as T;
            } catch {
            }
            return null;
        }

        /// <summary>
        /// Holds whichever control kinds the search found; Element and Describe prefer Toggle, then
        /// Alarms, then Off.
        /// </summary>
        sealed class FocusTarget {
            public AutomationElement Toggle;
            public AutomationElement Alarms;
            public AutomationElement Off;
            public bool Found { get { return Toggle != null || Alarms != null || Off != null; } }
            public AutomationElement Element { get { return Toggle ?? Alarms ?? Off; } }
            public string Describe() {
                if (Toggle != null) return "토글";
                if (Alarms != null) return "라디오(알람만)";
                if (Off != null) return "라디오(끄기)";
                return "없음";
            }
        }

        /// <summary>
        /// Searches in stages: ToggleSwitch-class elements whose name carries a focus hint, then
        /// the automation id, then radio buttons, then list items. The first stage that finds
        /// something ends the search. An exception is logged and the partly filled target is
        /// returned.
        /// </summary>
        static FocusTarget FindFocus() {
            var target = new FocusTarget();
            try {
                var root = AutomationElement.RootElement;

                var toggles = root.FindAll(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ClassNameProperty, "ToggleSwitch"));
                foreach (AutomationElement toggle in toggles) {
                    if (ContainsHint(SafeName(toggle), FocusNameHints)) {
                        target.Toggle = toggle;
                        return target;
                    }
                }

                var win11 = root.FindFirst(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.AutomationIdProperty, Win11ToggleId));
                if (win11 != null) {
                    target.Toggle = win11;
                    return target;
                }

                // Radio buttons cover the layout where each notification mode is a separate choice
                // instead of one switch.
                CollectChoices(target, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.RadioButton));
                if (target.Found) return target;

                // List items are tried only when the radio buttons gave no usable choice.
                CollectChoices(target, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem));
            } catch (Exception e) {
                Log.Write("방해 금지 컨트롤 탐색 실패: " + e.Message);
            }
            return target;
        }

        /// <summary>
        /// Scans every match once. Each slot keeps its first match, and an element taken as Alarms
        /// is not also checked against the Off hints.
        /// </summary>
        static void CollectChoices(FocusTarget target, Condition condition) {
            try {
                var elements = AutomationElement.RootElement.FindAll(TreeScope.Descendants, condition);
                foreach (AutomationElement element in elements) {
                    string name = SafeName(element);
                    if (target.Alarms == null && ContainsHint(name, AlarmsNameHints)) target.Alarms = element;
                    else if (target.Off == null && EqualsHint(name, OffNameHints)) target.Off = element;
                }
                // A lone Off may belong to any application, so it counts only beside an Alarms choice.
                if (target.Alarms == null) target.Off = null;
            } catch (Exception e) {
                Log.Write("방해 금지 선택 항목 탐색 실패: " + e.Message);
            }
        }

        /// <summary>
        /// For a toggle, On gives true. For choices, a selected Alarms gives true and a selected
        /// Off gives false. Anything else, including a third option being selected or an exception,
        /// gives null.
        /// </summary>
        static bool? ReadState(FocusTarget target) {
            try {
                if (target.Toggle != null) {
                    var pattern = GetPattern<TogglePattern>(target.Toggle, TogglePattern.Pattern);
                    if (pattern == null) return null;
                    return pattern.Current.ToggleState == ToggleState.On;
                }
                if (target.Alarms != null && IsSelected(target.Alarms)) return true;
                if (target.Off != null && IsSelected(target.Off)) return false;
            } catch {
            }
            return null;
        }

        /// <summary>
        /// Tries SelectionItemPattern first, then TogglePattern; an element that supports neither
        /// counts as not selected.
        /// </summary>
        static bool IsSelected(AutomationElement element) {
            var selection = GetPattern<SelectionItemPattern>(element, SelectionItemPattern.Pattern);
            if (selection != null) return selection.Current.IsSelected;
            var toggle = GetPattern<TogglePattern>(element, TogglePattern.Pattern);
            if (toggle != null) return toggle.Current.ToggleState == ToggleState.On;
            return false;
        }

        /// <summary>
        /// For a toggle this flips it without looking at enabled, relying on SetState having first
        /// read a different or unknown state. For choices, enabled selects Alarms and disabled
        /// selects Off.
        /// </summary>
        static bool WriteState(FocusTarget target, bool enabled) {
            try {
                if (target.Toggle != null) {
                    var pattern = GetPattern<TogglePattern>(target.Toggle, TogglePattern.Pattern);
                    if (pattern == null) return false;
                    pattern.Toggle();
                    return true;
                }
                var element = enabled ? target.Alarms : target.Off;
                return element != null && Select(element);
            } catch (Exception e) {
                Log.Write("방해 금지 조작 실패: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Tries Select, then Invoke, then TogglePattern; the toggle is switched only when it is
        /// not already On, so this never turns a choice off. Returns false when none of the three
        /// is supported.
        /// </summary>
        static bool Select(AutomationElement element) {
            var selection = GetPattern<SelectionItemPattern>(element, SelectionItemPattern.Pattern);
            if (selection != null) {
                selection.Select();
                return true;
            }
            var invoke = GetPattern<InvokePattern>(element, InvokePattern.Pattern);
            if (invoke != null) {
                invoke.Invoke();
                return true;
            }
            var toggle = GetPattern<TogglePattern>(element, TogglePattern.Pattern);
            if (toggle != null) {
                if (toggle.Current.ToggleState != ToggleState.On) toggle.Toggle();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reuses a control already on screen without launching anything; otherwise it launches
        /// settings and polls.
        /// </summary>
        static FocusTarget EnsureReady(bool allowSpawn) {
            var target = FindFocus();
            if (target.Found) {
                MinimizeOwned(target.Element);
                return target;
            }
            if (!allowSpawn) return null;

            // The snapshot is taken before launching, so only settings processes that appear
            // afterwards are treated as launched here.
            var before = GetSettingsProcessIds();
            try {
                Process.Start(new ProcessStartInfo(SettingsUri) { UseShellExecute = true });
            } catch (Exception e) {
                Log.Write("설정 앱 실행 실패: " + e.Message);
                return null;
            }

            // Polls about every 200 ms plus search time, so at most roughly a hundred tries fit in
            // the 20 seconds before null is returned.
            var deadline = DateTime.Now.AddSeconds(20);
            while (DateTime.Now < deadline) {
                TrackSpawned(before);
                // Repeated on every poll because a new settings window can show up at any point
                // during the wait.
                MoveSpawnedOffscreen();
                target = FindFocus();
                if (target.Found) {
                    MinimizeOwned(target.Element);
                    return target;
                }
                System.Threading.Thread.Sleep(200);
            }
            return null;
        }

        // 컨트롤을 찾은 뒤, 우리가 띄운 설정 창이 있을 때만 그 창을 최소화합니다.
        static void MinimizeOwned(AutomationElement element) {
            try {
                var top = GetTopWindow(element);
                if (top == null) return;
                var hwnd = new IntPtr(top.Current.NativeWindowHandle);
                if (hwnd == IntPtr.Zero) return;
                if (Spawned.Count == 0) return;
                // Only a visible, non-minimized window is minimized, so calling this again on the
                // same window does nothing more.
                if (Native.IsWindowVisible(hwnd) && !Native.IsIconic(hwnd)) Native.ShowWindow(hwnd, Native.SW_MINIMIZE);
            } catch (Exception e) {
                Log.Write("설정 창 최소화 실패: " + e.Message);
            }
        }

        /// <summary>
        /// Walks up the control view to the first Window ancestor. It returns null once the root is
        /// reached. The 32-step guard stops the walk on an unexpectedly deep tree.
        /// </summary>
        static AutomationElement GetTopWindow(AutomationElement element) {
            var walker = TreeWalker.ControlViewWalker;
            var current = element;
            int guard = 0;
            while (current != null && guard++ < 32) {
                var parent = walker.GetParent(current);
                if (parent == null || parent == AutomationElement.RootElement) return null;
                if (parent.Current.ControlType == ControlType.Window) return parent;
                current = parent;
            }
            return null;
        }

        /// <summary>
        /// Moves visible, non-minimized top-level windows of launched processes to (-4000, -4000);
        /// SWP_NOSIZE and SWP_NOZORDER keep their size and stacking order unchanged.
        /// </summary>
        static void MoveSpawnedOffscreen() {
            foreach (var item in Spawned.ToArray()) {
                var windows = Native.GetTopLevelWindows(item.Id);
                foreach (var hwnd in windows) {
                    if (Native.IsWindowVisible(hwnd) && !Native.IsIconic(hwnd)) {
                        Native.SetWindowPos(hwnd, IntPtr.Zero, -4000, -4000, 0, 0,
                            Native.SWP_NOSIZE | Native.SWP_NOZORDER);
                    }
                }
            }
        }

        /// <summary>
        /// Adds settings processes absent from the before snapshot and not yet tracked; a process
        /// whose start time cannot be read, for example one that already exited, is skipped.
        /// </summary>
        static void TrackSpawned(int[] before) {
            foreach (var id in GetSettingsProcessIds()) {
                if (Array.IndexOf(before, id) >= 0) continue;
                if (IsTracked(id)) continue;
                var item = new SpawnedSettings { Id = id };
                try { using (var process = Process.GetProcessById(id)) item.StartTime = process.StartTime; } catch { continue; }
                Spawned.Add(item);
            }
        }

        static bool IsTracked(int pid) {
            foreach (var item in Spawned) if (item.Id == pid) return true;
            return false;
        }

        /// <summary>
        /// Kills a tracked process only while it is still running and its start time matches the
        /// recorded one, so a reused id is left alone. Errors are ignored, and the list is cleared
        /// either way.
        /// </summary>
        static void KillSpawned() {
            foreach (var item in Spawned.ToArray()) {
                try {
                    using (var process = Process.GetProcessById(item.Id))
                        if (!process.HasExited && process.StartTime == item.StartTime) process.Kill();
                } catch {
                }
            }
            Spawned.Clear();
        }

        /// <summary>
        /// Every Process object is disposed, and one whose name cannot be read is left out of the
        /// result.
        /// </summary>
        static int[] GetSettingsProcessIds() {
            var list = new List<int>();
            foreach (var process in Process.GetProcesses()) {
                try {
                    if (string.Equals(process.ProcessName, "SystemSettings", StringComparison.OrdinalIgnoreCase)) list.Add(process.Id);
                } catch {
                } finally {
                    process.Dispose();
                }
            }
            return list.ToArray();
        }
    }
}
