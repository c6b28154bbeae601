/*
 * Drives a recording playback panel. It loads a recording through RecordingReader and keeps a
 * [start, end] window, a loop flag and a speed in observable properties, and PushConfig forwards
 * these to MotionCoreClient. Toggling IsActive runs Apply, which either configures and selects the
 * playback source or falls back to the auto source. While active with a file, a 50 ms dispatcher
 * timer mirrors the engine's playback head into PosSec. Two guard flags stop property callbacks
 * from echoing: _loading covers the bulk assignments in LoadFile, and _syncingPos marks position
 * writes that came from the engine rather than the user.
 */
using System;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Galtevex.Interop;
using Galtevex.Localization;
using Galtevex.Models;
using Galtevex.Services;

namespace Galtevex.ViewModels
{
    // 录制回放操作台 (操作台页 / 录制与回放)。加载录制文件 → 选定 [起点, 终点] 回放区间 →
    // 选为活动数据源。一切经 MotionCoreClient 下发。
    public partial class PlaybackViewModel : ViewModelBase
    {
        private readonly MotionCoreClient _core;
        private readonly RecordPlaybackSettings _settings;
        /// <summary>
        /// Persists _settings; it is called after every change to LastFolder, Loop or Speed.
        /// </summary>
        private readonly Action _save;
        /// <summary>
        /// Null until a load succeeds, and reset to null when a load fails; Restart and SavePart
        /// return early while it is null.
        /// </summary>
        private Recording? _rec;
        /// <summary>
        /// True only during LoadFile's property assignments, so the Start/End/Pos/Speed/Loop
        /// callbacks skip clamping, seeking and pushing until the whole window is set.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Created on first activation and reused by later activations.
        /// </summary>
        private DispatcherTimer? _posTimer;
        /// <summary>
        /// Set only around MirrorPos, so OnPosSecChanged can tell a mirrored head position from a
        /// user drag.
        /// </summary>
        private bool _syncingPos;

        [ObservableProperty] private bool _isActive;
        [ObservableProperty] private bool _hasFile;
        [ObservableProperty] private string _fileName = "—";
        [ObservableProperty] private double _totalSec;
        [ObservableProperty] private double _startSec;
        [ObservableProperty] private double _endSec;
        [ObservableProperty] private double _posSec;          // 当前位置游标, 显示 + 拖拽跳转 (回放启用期间跟随回放头)
        [ObservableProperty] private bool _loop;
        [ObservableProperty] private double _speed = 1.0;

        // 另存为... 起始目录 / 文件名 (沿用上次的文件夹)
        public string LastFolder => _settings.LastFolder;
        /// <summary>
        /// For example, "take1.rec" suggests "take1_part"; with no file loaded a fixed name is
        /// offered.
        /// </summary>
        public string SuggestedSaveName => HasFile
            ? System.IO.Path.GetFileNameWithoutExtension(FileName) + "_part"
            : "recording_part";

        /// <summary>
        /// MinValue keeps the first timer tick from being suppressed.
        /// </summary>
        private DateTime _lastUserSeek = DateTime.MinValue;   // 用户近期操作位置滑块 → 回放时抑制定时器回写, 免回弹
        [ObservableProperty] private string _statusText = Localizer.Instance["Play_StatusInactive"];

        public PlaybackViewModel(MotionCoreClient core, RecordPlaybackSettings settings, Action save)
        {
            _core = core;
            _settings = settings;
            _save = save;
            // 构造时还没加载任何文件, 无需 PushConfig: 文件载入时 LoadFile 会下发配置。
            // 这里只把持久化的开关状态读回即可。
            _loop = settings.Loop;
            // Speeds below 0.1, including an unset 0, fall back to 1.0; writing the field directly
            // skips OnSpeedChanged, so nothing is persisted or pushed here.
            _speed = settings.Speed >= 0.1 ? settings.Speed : 1.0;
        }

        public void LoadFile(string path)
        {
            try
            {
                _rec = RecordingReader.LoadFile(_core, path);
                _loading = true;   // 一次性载入 Rec + 读时间窗, 抑制各旋钮属性回调
                HasFile = true;
                FileName = System.IO.Path.GetFileName(path);
                TotalSec = _rec.TotalSec;
                // With _loading true, zeroing StartSec before EndSec cannot clamp, and PosSec = 0
                // sends no seek.
                StartSec = 0;
                EndSec = _rec.TotalSec;
                PosSec = 0;
                _loading = false;
                PushConfig();   // 统一把时间窗 / 循环 / 倍速下发给引擎
                _settings.LastFolder = System.IO.Path.GetDirectoryName(path); // 记住文件夹, 使另存为 / 加载文件对话框沿用
                _save();
                StatusText = string.Format(Localizer.Instance["Play_Loaded"], _rec.SampleCount, _rec.TotalSec);
            }
            catch (Exception ex)
            {
                // These run with _loading false, so each property that actually changes fires its
                // callback and pushes the shrinking window to the engine; PosSec is left as it
                // was.
                _rec = null;
                HasFile = false;
                FileName = "—";
                TotalSec = 0;
                StartSec = 0;
                EndSec = 0;
                StatusText = string.Format(Localizer.Instance["Status_Error"], ex.Message);
            }
        }

        // 另存为... = 把滑块选区 [起点, 终点] 的片段保存到选定的路径。
        public void SavePart(string path)
        {
            if (_rec == null)
            {
                return;
            }
            try
            {
                // The window length is reported alongside the returned count; for example, a
                // window of [2, 7] reports 5 seconds.
                var n = RecordingWriter.SaveSlice(path, _rec, StartSec, EndSec);
                _settings.LastFolder = System.IO.Path.GetDirectoryName(path); // 记住本次另存为位置 (与加载走同一份记忆)
                _save();
                StatusText = string.Format(Localizer.Instance["Play_Saved"], n, EndSec - StartSec);
            }
            catch (Exception ex)
            {
                StatusText = string.Format(Localizer.Instance["Status_Error"], ex.Message);
            }
        }

        // 开关状态 → select PLAYBACK(回放入选)/AUTO(回退自动解算) + set_input_mode。
        private void Apply()
        {
            try
            {
                if (IsActive)
                {
                    _core.SetInputMode(InputMode.Game);   // 操纵杆等保持可用
                    PushConfig();                          // 先把时间窗 / 循环 / 倍速下发, 再声明就绪, 免播到旧窗口
                    _core.SelectPlayback();                // select source=PLAYBACK
                    _core.SetReady(true);                  // ready 帧置位
                    StatusText = Localizer.Instance["Play_StatusActive"];
                }
                else
                {
                    _core.SelectAutoSource();              // select source=AUTO —— 回退自动解算
                    _core.SetReady(false);
                    StatusText = Localizer.Instance["Play_StatusInactive"];
                }
            }
            catch (Exception ex)
            {
                StatusText = string.Format(Localizer.Instance["Status_Error"], ex.Message);
            }
        }

        // 重新载入当前录制并从起点重播。当前文件 StartSec/EndSec 不变。
        [RelayCommand]
        private void Restart()
        {
            if (_rec == null)
            {
                return;
            }
            try
            {
                // MirrorPos then moves the cursor without issuing SeekPlayback.
                RecordingReader.LoadInto(_core, _rec);   // 重传同一 Rec
                PushConfig();                            // 重申 Start/End/Loop/Speed
                MirrorPos(StartSec);                     // 游标回到起点
            }
            catch
            {
                // 重传失败: 维持现状
            }
        }

        // 把当前 Start / End / Loop / Speed 下发给引擎。
        private void PushConfig()
        {
            // Failures are swallowed, so the status text does not change.
            try { _core.SetPlaybackConfig(StartSec, EndSec, Loop, Speed); }
            catch { }
        }

        // 位置游标跟随回放头 (回放启用期间 50 ms 同步); 用户刚拖过位置滑块的 250 ms 内不回写, 免回弹。
        private void StartPosTimer()
        {
            _posTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            // Removing the handler before adding it keeps exactly one subscription when activation
            // is toggled repeatedly.
            _posTimer.Tick -= OnPosTick;
            _posTimer.Tick += OnPosTick;
            _posTimer.Start();
        }

        private void StopPosTimer() => _posTimer?.Stop();

        private void OnPosTick(object? sender, EventArgs e)
        {
            // For example, after a drag at time t, a tick at t+100 ms is skipped and a tick at
            // t+300 ms mirrors the head again.
            if ((DateTime.UtcNow - _lastUserSeek).TotalMilliseconds < 250.0)
            {
                return;   // 用户近期拖过滑块, 本帧回放回报还在旧位置, 跳过以免回弹
            }
            try
            {
                MirrorPos(_core.GetPlaybackInfo().Head);
            }
            catch
            {
                // 查询失败: 下一帧再试
            }
        }

        private void MirrorPos(double sec)
        {
            _syncingPos = true;
            // The PosSec callback runs synchronously inside this assignment, so it sees
            // _syncingPos still true and sends no seek.
            PosSec = sec;
            _syncingPos = false;
        }

        private void Persist()
        {
            _settings.Loop = Loop;
            _settings.Speed = Speed;
            _save();
        }

        partial void OnIsActiveChanged(bool value)
        {
            // Apply runs even without a file, so activating with nothing loaded still selects the
            // playback source.
            Apply();
            // 只有载入文件后才有回放时间线, 空白启用不跑位置定时器
            if (value && HasFile)
            {
                StartPosTimer();
            }
            else
            {
                StopPosTimer();
            }
        }

        // 起点 / 终点联动夹紧 (Start ≤ End) + 下发配置。
        partial void OnStartSecChanged(double value)
        {
            if (_loading)
            {
                return;
            }
            if (StartSec > EndSec)
            {
                // For example, if End is 4 and Start is set to 6, Start becomes 4, and the
                // re-entered callback pushes [4, 4].
                StartSec = EndSec;   // 反向赋值经属性链回调再走 PushConfig
                return;
            }
            PushConfig();
        }

        partial void OnEndSecChanged(double value)
        {
            if (_loading)
            {
                return;
            }
            if (EndSec < StartSec)
            {
                // Mirror of the start rule: if Start is 3 and End is set to 1, End becomes 3 and
                // the re-entered callback pushes [3, 3].
                EndSec = StartSec;
                return;
            }
            PushConfig();
        }

        // 位置游标拖拽 = 跳转回放头。
        partial void OnPosSecChanged(double value)
        {
            if (_loading || _syncingPos)
            {
                return;
            }
            // Timestamps the drag so OnPosTick holds off for 250 ms.
            _lastUserSeek = DateTime.UtcNow;
            try
            {
                _core.SeekPlayback(value);
            }
            catch
            {
                // IPC 失败: 位置游标已改, 下一包回报对齐
            }
        }

        partial void OnLoopChanged(bool value)
        {
            if (!_loading)
            {
                // Loop is saved before it is sent, so the persisted flag changes even if the push
                // fails.
                Persist();
                PushConfig();
            }
        }

        partial void OnSpeedChanged(double value)
        {
            if (_loading)
            {
                return;
            }
            // For example, 12 clamps to 8.0 and 0.05 clamps to 0.1; values already in range pass
            // through unchanged.
            var clamped = value < 0.1 ? 0.1 : (value > 8.0 ? 8.0 : value);
            if (clamped != value)
            {
                Speed = clamped;   // 反向赋值触发本回调再走正常路径
                return;
            }
            Persist();
            PushConfig();   // 倍速不重传
        }
    }
}
