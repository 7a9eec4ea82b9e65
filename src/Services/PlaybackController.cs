using LibVLCSharp.Shared;
using static RaidPlayer.Core.Store;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace RaidPlayer.Services
{
    /// <summary>
    /// Reproduce "blindado": vigila el estado de VLC y, si la transmisión se corta o se cuelga,
    /// reintenta solo (back-off 0→8 s) — en directo reengancha al día, en VOD sigue desde donde
    /// se quedó. También detecta imagen congelada y degrada a decodificación por software.
    /// </summary>
    public class PlaybackController : IDisposable
    {
        public MediaPlayer Player { get; }
        public bool IsLive { get; private set; }
        public string Url { get; private set; }

        /// <summary>true = avisa "Recuperando transmisión…", false = vuelve a la normalidad.</summary>
        public event Action<bool> Recovering;
        /// <summary>% de búfer de red (la carga del "mando").</summary>
        public event Action<float> Buffering;
        public event Action Opening;
        /// <summary>El reproductor no s'ha pogut recuperar després de tots els reintents.</summary>
        public event Action<string> Failed;
        /// <summary>Al PPV (VOD) el vídeo ha arribat al final.</summary>
        public event Action Ended;

        private readonly DispatcherTimer _watchdog = new() { Interval = TimeSpan.FromMilliseconds(1000) };
        /// <summary>
        /// Ten delays, so after the tenth failed retry in a row Retry gives up and raises Failed.
        /// The sum is 37.2 s of waiting, not counting load time.
        /// </summary>
        private readonly int[] _backoff = { 0, 400, 800, 1500, 2500, 4000, 6000, 6000, 8000, 8000 };
        private long _lastTime = -1;
        private int _stuckTicks;
        private int _tries;
        private bool _retrying;
        private bool _softwareForced;
        private long _resumeMs;
        // Sube con cada Open y Stop: un reintento que espera su back-off de una carga anterior no hace nada.
        private int _carga;

        public PlaybackController()
        {
            Player = new MediaPlayer(Vlc.Lib)
            {
                EnableHardwareDecoding = Settings.HardwareDecode
            };
            Player.Volume = Math.Clamp(Settings.Volume, 0, 100);
            Player.EncounteredError += (_, _) => Dispatch(() => Retry("error del reproductor"));
            Player.EndReached += (_, _) => Dispatch(() => { if (IsLive) Retry("fin inesperado de la transmisión"); else Ended?.Invoke(); });
            Player.Buffering += (_, e) => { var pct = e.Cache; Dispatch(() => Buffering?.Invoke(pct)); };
            Player.Opening += (_, _) => Dispatch(() => Opening?.Invoke());
            Player.Playing += (_, _) => Dispatch(() =>
            {
                // A successful start resets the retry budget, so each new dropout gets the full
                // back-off series again.
                _tries = 0; _stuckTicks = 0; _retrying = false;
                Recovering?.Invoke(false);
            });
            _watchdog.Tick += Watch;
        }

        /// <summary>
        /// VLC raises events on its own threads, so every handler hops onto the UI dispatcher. It
        /// does nothing if there is no Application.
        /// </summary>
        static void Dispatch(Action a) => Application.Current?.Dispatcher.BeginInvoke(a);

        /// <param name="startAtMs">Si el contingut ja tenia temps vist, des d'on continuar (VOD).</param>
        public void Open(string url, bool live, long startAtMs = 0)
        {
            Url = url; IsLive = live; _resumeMs = startAtMs; _carga++;
            _tries = 0; _stuckTicks = 0; _lastTime = -1; _retrying = false;
            Load(startAtMs);
            _watchdog.Start();
        }

        void Load(long startAtMs)
        {
            using var media = new Media(Vlc.Lib, new Uri(Url));
            // caché algo más grande y latencia baja: la imagen no se congela.
            media.AddOption(IsLive ? ":network-caching=3000" : ":network-caching=1500");
            if (_softwareForced) media.AddOption(":avcodec-hw=none");
            // start-time is in whole seconds. Offsets of 1 s or less are skipped, and 125 400 ms
            // becomes 125.
            if (!IsLive && startAtMs > 1000) media.AddOption(":start-time=" + (startAtMs / 1000));
            Player.Play(media);
        }

        async void Retry(string reason)
        {
            // Stops overlapping retries: error, end-reached and the watchdog can all fire while
            // one is waiting in Task.Delay.
            if (_retrying) return;
            _retrying = true;
            Recovering?.Invoke(true);
            if (_tries >= _backoff.Length) { _retrying = false; _watchdog.Stop(); Recovering?.Invoke(false); Failed?.Invoke(reason); return; }

            // For VOD, resume from whichever is later, the requested start or the current time. A
            // failure right after opening, while Player.Time is still 0, then does not restart
            // from the beginning.
            long pos = IsLive ? 0 : Math.Max(_resumeMs, Player.Time);
            int wait = _backoff[_tries++], carga = _carga;
            if (wait > 0) await Task.Delay(wait);
            if (carga != _carga) return;
            // On live, Position = 1 jumps to the live edge rather than replaying buffered content.
            // Exceptions are swallowed so the watchdog keeps running.
            try { Player.Stop(); Load(pos); if (IsLive) Player.Position = 1f; } catch { }
            _lastTime = -1; _stuckTicks = 0;
            _retrying = false;
        }

        void Watch(object s, EventArgs e)
        {
            // Resetting _lastTime avoids counting a stall across a pause or a reload.
            if (_retrying || !Player.IsPlaying) { _lastTime = -1; return; }
            long t = Player.Time;
            // One tick is 1 s. The time is stuck when it does not advance between ticks. The
            // message shows at 3 s and a reload happens at 5 s.
            // When time moves again after the message was shown, the message is withdrawn.
            if (_lastTime >= 0 && t <= _lastTime) _stuckTicks++; else { if (_stuckTicks >= 3) Recovering?.Invoke(false); _stuckTicks = 0; }
            _lastTime = t;
            if (_stuckTicks == 3) Recovering?.Invoke(true);
            if (_stuckTicks >= 5)
            {
                // Frozen within the first 4 s means the decoder never got going. Hardware decoding
                // is dropped once, and _softwareForced keeps it off for later loads.
                if (t < 4000 && !_softwareForced && Settings.HardwareDecode)
                {
                    // si re-arranca y sigue congelada desde el principio → decodificación por software
                    _softwareForced = true;
                    Player.EnableHardwareDecoding = false;
                }
                _stuckTicks = 0;
                Retry("la imagen se quedó congelada");
            }
        }

        public void SetVolume(int v)
        {
            Player.Volume = Math.Clamp(v, 0, 100);
            Settings.Volume = Player.Volume;
        }

        public void Stop()
        {
            _watchdog.Stop(); _carga++;
            try { Player.Stop(); } catch { }
        }

        public void Dispose()
        {
            Stop();
            try { Player.Dispose(); } catch { }
        }
    }
}
