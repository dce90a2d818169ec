/*
 * Wraps a private ChestCollector: each event forwards subscriptions to one of its delegates, and
 * CaptureScreenAndSaveAsync starts a run sized by Form1's static skullsCount.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using ChestMaster.Models;

namespace ChestMaster
{
    public class СollectButton : Component
    {
        /// <summary>
        /// One instance per component, so every run and subscription shares it.
        /// </summary>
        private readonly ChestCollector collector = new ChestCollector();

        /// <summary>
        /// Handlers are stored on the collector, not here, so the collector raises them directly.
        /// </summary>
        public event Action<int, int> CaptureIterationCompleted
        {
            add { collector.OnProgress += value; }
            remove { collector.OnProgress -= value; }
        }

        public event Action<string, string> CaptureIterationCompletedAuthor
        {
            add { collector.OnAuthor += value; }
            remove { collector.OnAuthor -= value; }
        }

        public event Action<string, string> CaptureIterationCompletedType
        {
            add { collector.OnType += value; }
            remove { collector.OnType -= value; }
        }

        public event Action<string, string> CaptureIterationCompletedSource
        {
            add { collector.OnSource += value; }
            remove { collector.OnSource -= value; }
        }
        public event Action<string, string> CaptureIterationCompletedLVL
        {
            add { collector.OnLvl += value; }
            remove { collector.OnLvl -= value; }
        }

        public СollectButton()
        {
        }

        public async Task CaptureScreenAndSaveAsync()
        {
            // Read on each call, so changes before the next run take effect.
            int target = Form1.skullsCount;

            // The lambda defers building DatabaseManagerForm; RunAsync decides whether and when to
            // call it.
            await collector.RunAsync(target, () => new DatabaseManagerForm());
        }
    }
}
