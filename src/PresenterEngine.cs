/*
 * Turns presentation mode on and off and remembers exactly which changes it made, so that turning
 * it off undoes only those. SetEnabled takes the lock and hands off to EnableCore or DisableCore.
 * Enabling runs three optional steps: do-not-disturb through Dnd (with ToastSwitch as a backup
 * outside Windows 11), muting other audio sessions, and keeping the display awake together with
 * Presentation.Start. Each step that succeeds sets its own flag, and the flags plus the muted
 * session ids go to a state file. A later process can reload those flags with
 * RestoreFromRuntimeState, and DisableCore then reverts only what the flags record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SilentPresenter
{
    // ------------------------------------------------------------------
    // 발표 모드: 알림 차단 + 시스템·앱 소리 끄기 + 절전·화면보호기 방지
    // ------------------------------------------------------------------
    sealed class PresenterEngine
    {
        /// <summary>
        /// Read at the moment each action runs, so a change to the settings takes effect on the
        /// next enable or reapply.
        /// </summary>
        readonly AppSettings _settings;
        /// <summary>
        /// Set only when Dnd.SetState(true) succeeded, so do-not-disturb the user had already
        /// switched on is left on when the mode ends.
        /// </summary>
        bool _dndTurnedOn;          // 우리가 켰는가
        /// <summary>
        /// Updated by enable, disable and DndKnownState, and returned when a fresh read fails.
        /// </summary>
        bool? _dndObserved;         // 실제 값 캐시 — true/false/모름 (null)
        /// <summary>
        /// True only when this engine applied the block itself; if the block was already in place,
        /// it is not lifted on disable.
        /// </summary>
        bool _toastSwitchUsed;      // 설정 앱 자동화가 실패할 때 쓰는 예비 수단
        /// <summary>
        /// True only when the first mute pass muted at least one session; that is what lets
        /// DisableCore call RestoreAll.
        /// </summary>
        bool _mutedByUs;
        int _mutedCount;
        bool _awake;
        bool _presentationSettings;
        /// <summary>
        /// Serialises enable, disable, reapply and restore so the flags and AudioSessions never
        /// change halfway through one of these operations.
        /// </summary>
        readonly object _sync = new object();

        public string LastMessage = "";

        public PresenterEngine(AppSettings settings) { _settings = settings; }

        public bool Active { get; private set; }
        public bool AutoActive { get; private set; }     // 프레젠테이션 감지로 자동 진입
        public DateTime StartedAt { get; private set; }

        public bool AwakeApplied { get { return _awake; } }
        public bool PresentationApplied { get { return _presentationSettings; } }
        public bool MuteApplied { get { return _mutedByUs; } }
        /// <summary>
        /// Reads the live count from AudioSessions rather than _mutedCount, and reports 0 whenever
        /// this engine did not mute anything.
        /// </summary>
        public int MutedCount { get { return _mutedByUs ? AudioSessions.MutedSessionCount : 0; } }

        /// <summary>늦게 생긴 세션·전환된 출력 장치의 세션까지 막는다.</summary>
        public void ReapplyMute()
        {
            lock (_sync)
            {
                // If the first pass muted nothing, _mutedByUs is false and sessions that appear
                // later are left alone.
                if (!Active || !_settings.MuteAudio || !_mutedByUs) return;
                int late;
                string err;
                // late counts only the sessions newly muted on this pass, so the log line appears
                // only when a new session was caught.
                if (AudioSessions.MuteOthers(_settings.AllowedProcesses(), out late, out err) && late > 0)
                    Log.Write("추가 음소거: " + late + "개 세션");
            }
        }

        /// <summary>방해 금지 상태. 우리가 켰으면 true, 아니면 새로 읽은 값을 캐시해 돌려주고,
        /// 읽지 못하면 최근 관측값(모르면 null)을 돌려준다.</summary>
        public bool? DndKnownState
        {
            get
            {
                // If this engine turned do-not-disturb on, it answers without querying the
                // settings app.
                if (_dndTurnedOn) return true;
                bool? current = Dnd.TryGetState();
                if (current.HasValue)
                {
                    _dndObserved = current;
                    return current;
                }
                // A failed read falls back to the last value seen, which is null if nothing has
                // been observed yet.
                return _dndObserved;
            }
        }

        /// <summary>발표 모드를 켜거나 끈다.</summary>
        public bool SetEnabled(bool enable, bool byAuto, out string message)
        {
            lock (_sync)
                return enable ? EnableCore(byAuto, out message) : DisableCore(out message);
        }

        bool EnableCore(bool byAuto, out string message)
        {
            // Calling enable while already active changes nothing and counts as success;
            // AutoActive keeps its earlier value even if byAuto differs.
            if (Active) { message = "이미 발표 모드입니다."; return true; }

            var problems = new List<string>();

            // 1) 방해 금지(알림 배너)
            if (_settings.DoNotDisturb)
            {
                bool? before = Dnd.GetState();
                _dndObserved = before;
                // A null reading (state unknown) also leads to an attempt to switch do-not-disturb
                // on.
                if (before != true)
                {
                    string err;
                    if (Dnd.SetState(true, out err))
                    {
                        _dndTurnedOn = true;
                        _dndObserved = true;
                    }
                    else if (!WinVersion.IsWindows11)
                    {
                        // The backup is used only when automating the settings app fails and the
                        // system is not Windows 11; on Windows 11 the failure is reported instead.
                        if (!ToastSwitch.IsBlocked())
                        {
                            ToastSwitch.Block();
                            _toastSwitchUsed = true;
                        }
                        _dndObserved = true;
                        Log.Write("설정 앱 자동화 실패 → 알림 차단으로 대체: " + err);
                    }
                    else
                    {
                        problems.Add(err);
                        Log.Write("방해 금지 켜기 실패: " + err);
                    }
                }
                // Release follows every Dnd query or change in this class, whether or not the
                // query or change succeeded.
                Dnd.Release();
            }

            // 2) 다른 앱 소리
            if (_settings.MuteAudio)
            {
                int cnt;
                string err;
                // A count of zero leaves _mutedByUs false, so disabling will not call RestoreAll.
                if (AudioSessions.MuteOthers(_settings.AllowedProcesses(), out cnt, out err))
                {
                    _mutedCount = cnt;
                    _mutedByUs = cnt > 0;
                }
                else problems.Add(err);
            }

            // 3) 화면 유지
            if (_settings.KeepAwake)
            {
                // ES_CONTINUOUS keeps these requirements in force until the call with
                // ES_CONTINUOUS alone in DisableCore clears them.
                Native.SetThreadExecutionState(Native.ES_CONTINUOUS |
                                               Native.ES_DISPLAY_REQUIRED | Native.ES_SYSTEM_REQUIRED);
                _awake = true;
                Presentation.Start();
                _presentationSettings = true;
            }

            // The mode becomes active even when a step failed. Example: on Windows 11 the
            // do-not-disturb step fails but muting works, so the message is the error text, the
            // method returns false, and disabling later still restores the muted sessions.
            Active = true;
            AutoActive = byAuto;
            StartedAt = DateTime.Now;
            message = problems.Count == 0
                ? (byAuto
                    ? "프레젠테이션을 감지해 발표 모드를 켰습니다."
                    : "발표 모드를 켰습니다. 알림과 소리를 끄고 화면을 유지합니다.")
                : String.Join(" / ", problems.ToArray());
            // Saved only after every flag is set, so the file reflects exactly what was applied.
            SaveRuntimeState();
            Log.Write("발표 모드 ON" + (byAuto ? " (자동)" : "") + " :: " + message);
            return problems.Count == 0;
        }

        bool DisableCore(out string message)
        {
            if (!Active) { message = "발표 모드가 꺼져 있습니다."; return true; }

            var problems = new List<string>();

            if (_dndTurnedOn)
            {
                string err;
                // If switching off fails, _dndTurnedOn stays true, but the mode still ends and the
                // state file is still deleted.
                if (Dnd.SetState(false, out err)) { _dndTurnedOn = false; _dndObserved = false; }
                else problems.Add(err);
                Dnd.Release();
            }
            if (_toastSwitchUsed) { ToastSwitch.Unblock(); _toastSwitchUsed = false; _dndObserved = false; }
            if (_mutedByUs)
            {
                AudioSessions.RestoreAll();
                _mutedByUs = false;
                _mutedCount = 0;
            }
            if (_presentationSettings) { Presentation.Stop(); _presentationSettings = false; }
            if (_awake)
            {
                Native.SetThreadExecutionState(Native.ES_CONTINUOUS);
                _awake = false;
            }

            // For a restored session StartedAt comes from the file, so the reported duration
            // includes the time before the restart.
            TimeSpan spent = DateTime.Now - StartedAt;
            Active = false;
            AutoActive = false;
            ClearRuntimeState();

            message = problems.Count == 0
                ? "발표 모드를 끄고 원래 상태로 돌렸습니다. (" + FormatDuration(spent) + ")"
                : String.Join(" / ", problems.ToArray());
            Log.Write("발표 모드 OFF :: " + message);
            return problems.Count == 0;
        }

        /// <summary>
        /// Writes one key=value line per item as UTF-8; RestoreFromRuntimeState reads the same keys
        /// back.
        /// </summary>
        void SaveRuntimeState()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("Active=1");
                sb.AppendLine("DndTurnedOn=" + (_dndTurnedOn ? "1" : "0"));
                sb.AppendLine("ToastsBlocked=" + (_toastSwitchUsed ? "1" : "0"));
                sb.AppendLine("MutedByUs=" + (_mutedByUs ? "1" : "0"));
                sb.AppendLine("Awake=" + (_awake ? "1" : "0"));
                sb.AppendLine("Presentation=" + (_presentationSettings ? "1" : "0"));
                sb.AppendLine("StartedAt=" + StartedAt.ToString("o"));
                // Session ids are the sessions this engine muted and will unmute on restore.
                foreach (string id in AudioSessions.GetMutedIds()) sb.AppendLine("Session=" + id);
                foreach (string id in AudioSessions.GetPreMutedIds()) sb.AppendLine("PreSession=" + id);  // 원래 꺼진 세션을 기록해 두어야 복원 때 소리를 켜지 않는다
                File.WriteAllText(Paths.StateFile, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception e)
            {
                // 런타임 상태는 복원 신호일 뿐이다 — 이미 적용된 동작을 되돌리지는 않고 사유만 남긴다.
                Log.Write("상태 저장 실패: " + e.Message);
            }
        }

        void ClearRuntimeState()
        {
            try { if (File.Exists(Paths.StateFile)) File.Delete(Paths.StateFile); }
            catch (Exception e) { Log.Write("상태 파일 삭제 실패: " + e.Message); }  // 남으면 유령 상태로 다시 뜬다
        }

        /// <summary>
        /// Only the flags and session ids are reloaded; the effects themselves are not reapplied,
        /// and DisableCore then undoes whatever the flags record.
        /// </summary>
        public bool RestoreFromRuntimeState()
        {
            lock (_sync)
            {
                try
                {
                    if (!File.Exists(Paths.StateFile)) return false;
                    bool active = false;
                    bool dnd = false;
                    bool toast = false;
                    bool muted = false;
                    bool awake = false;
                    bool presentation = false;
                    // If StartedAt is missing or cannot be parsed, the current time is used.
                    DateTime startedAt = DateTime.Now;
                    var sessions = new List<string>();
                    var preSessions = new List<string>();
                    foreach (string rawLine in File.ReadAllLines(Paths.StateFile, Encoding.UTF8))
                    {
                        string line = rawLine.Trim();
                        int sep = line.IndexOf('=');
                        // Lines with no '=' or nothing before it are skipped, and unknown keys are
                        // ignored by the switch.
                        if (sep <= 0) continue;
                        string key = line.Substring(0, sep).Trim();
                        string value = line.Substring(sep + 1).Trim();
                        // A flag is true for "1" or any casing of "true"; every other value counts
                        // as false.
                        bool flag = value == "1" || String.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                        switch (key)
                        {
                            case "Active": active = flag; break;
                            case "DndTurnedOn": dnd = flag; break;
                            case "ToastsBlocked": toast = flag; break;
                            case "MutedByUs": muted = flag; break;
                            case "Awake": awake = flag; break;
                            case "Presentation": presentation = flag; break;
                            case "Session": sessions.Add(value); break;
                            case "PreSession": preSessions.Add(value); break;  // 원래 음소거였던 세션은 끌 때 되살리지 않아야 한다
                            case "StartedAt":
                                DateTime parsed;
                                if (DateTime.TryParse(value, out parsed)) startedAt = parsed;
                                break;
                        }
                    }
                    // A file whose Active flag is not set restores nothing and leaves the engine
                    // inactive.
                    if (!active) return false;
                    Active = true;
                    // The automatic origin is not saved, so a restored session always counts as
                    // manual.
                    AutoActive = false;
                    StartedAt = startedAt;
                    _dndTurnedOn = dnd;
                    _toastSwitchUsed = toast;
                    _mutedByUs = muted;
                    _awake = awake;
                    _presentationSettings = presentation;
                    AudioSessions.LoadMutedIds(sessions);
                    AudioSessions.LoadPreMutedIds(preSessions);
                    return true;
                }
                catch (Exception e)
                {
                    Log.Write("상태 복원 실패: " + e.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Examples: 1 h 5 min gives "1시간 5분"; 90 s gives "1분"; 0.4 s has Seconds 0, so Math.Max
        /// makes it "1초". Durations over a day keep counting hours, because TotalHours is truncated
        /// rather than split into days.
        /// </summary>
        public static string FormatDuration(TimeSpan t)
        {
            if (t.TotalHours >= 1) return ((int)t.TotalHours) + "시간 " + t.Minutes + "분";
            if (t.TotalMinutes >= 1) return t.Minutes + "분";
            return Math.Max(1, t.Seconds) + "초";
        }

        /// <summary>지금 실제로 어떤 상태인지 — 창 표시용.</summary>
        public List<string> DescribeState()
        {
            var rows = new List<string>();
            // Only the Active read is taken under the lock; every other row comes from a live
            // query made when the method is called.
            lock (_sync)
            {
                if (Active) rows.Add("발표 모드: 켜짐 (" + StartedAt.ToString("HH:mm") + " 시작)");
            }
            bool? dnd = Dnd.GetState();
            rows.Add("방해 금지(알림 배너): " +
                     (dnd.HasValue ? (dnd.Value ? "켜짐" : "꺼짐") : "확인 불가 (설정 앱을 열 수 없음)"));
            rows.Add("운영체제: " + WinVersion.Name + " (빌드 " + WinVersion.Build + ")");
            rows.Add("알림 차단(예비 수단): " + (ToastSwitch.IsBlocked() ? "적용됨" : "해제됨"));
            Dnd.Release();
            rows.Add("브라우저 소리 유지: " + (_settings.KeepBrowserAudio ? "예 (YouTube 배경음악)" : "아니오"));

            List<string> audible = AudioSessions.Snapshot();
            if (audible.Count == 0) rows.Add("재생 중인 앱 소리: 없음");
            else
            {
                rows.Add("재생 중인 앱 소리:");
                foreach (string s in audible) rows.Add("  · " + s);
            }

            {
                int state;
                string presentationText = "확인 불가";
                // A return of 0 (S_OK) means state holds a valid value; any other return leaves
                // the text as "확인 불가".
                if (Native.SHQueryUserNotificationState(out state) == 0)
                {
                    // 4 = 프레젠테이션 모드, 6 = 조용한 시간(방해 금지 시간).
                    if (state == 4) presentationText = "적용 중";
                    else if (state == 6) presentationText = "적용 중 (방해 금지 시간)";
                    else presentationText = "해제";
                }
                rows.Add("프레젠테이션 설정: " + presentationText);
            }

            string kind;
            // kind is shown only when a full-screen presentation is found.
            bool full = FullScreenDetector.IsPresenting(out kind);
            rows.Add("전체 화면 감지: " + (full ? kind : "없음"));
            return rows;
        }
    }
}
