// Stand-in for the Artefact.Animation package (not served by the registry here): a one-shot
// timeout that calls its completion handler once the time has passed, on the thread (synchronization
// context) it was started on where there is one, as an animation timer completes on the UI thread.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Artefact.Animation
{
    public class Timeout
    {
        private readonly int _milliseconds;
        private Action<Timeout> _onComplete;

        public Timeout(int milliseconds, bool autoStart = false)
        {
            _milliseconds = milliseconds;
            if (autoStart)
            {
                Start();
            }
        }

        public Timeout OnComplete(Action<Timeout> onComplete)
        {
            _onComplete = onComplete;
            return this;
        }

        public void Start()
        {
            TaskScheduler scheduler = SynchronizationContext.Current == null
                ? TaskScheduler.Default
                : TaskScheduler.FromCurrentSynchronizationContext();
            Task.Delay(_milliseconds).ContinueWith(_ => _onComplete?.Invoke(this), scheduler);
        }
    }
}
