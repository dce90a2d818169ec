/*
 * Wraps a private ChestCollector as a component: each public event hands its handlers straight to
 * one of the collector's events, and CaptureScreenAndSaveAsync starts a collector run using the
 * current skull count from Form1.
 */
using ChestMaster.Models;

namespace ChestMaster
{
    public class CollectButton : System.ComponentModel.Component
    {
        /// <summary>
        /// Handlers go onto the collector's event, so the collector raises them; the four events
        /// below work the same way.
        /// </summary>
        public event Action<int, int>? CaptureIterationCompleted
        {
            add { collector.OnProgress += value; }
            remove { collector.OnProgress -= value; }
        }

        public event Action<string, string>? CaptureIterationCompletedAuthor
        {
            add { collector.OnAuthor += value; }
            remove { collector.OnAuthor -= value; }
        }

        public event Action<string, string>? CaptureIterationCompletedType
        {
            add { collector.OnType += value; }
            remove { collector.OnType -= value; }
        }

        public event Action<string, string>? CaptureIterationCompletedSource
        {
            add { collector.OnSource += value; }
            remove { collector.OnSource -= value; }
        }

        public event Action<string, string>? CaptureIterationCompletedLVL
        {
            add { collector.OnLvl += value; }
            remove { collector.OnLvl -= value; }
        }

        /// <summary>
        /// Shared by every event and the capture method, so handlers added before a capture receive
        /// its callbacks.
        /// </summary>
        private readonly ChestCollector collector = new();

        public CollectButton()
        {
        }

        public async Task CaptureScreenAndSaveAsync(Rectangle workRect, IntPtr workHwnd)
        {
            // Read afresh on each call.
            var skullsCount = Form1.skullsCount;
            // The form is passed as a factory, so the collector decides whether and when a
            // DatabaseManagerForm is created.
            await collector.RunAsync(
                skullsCount,
                () => new DatabaseManagerForm(),
                workRect,
                workHwnd
            );
        }
    }
}
