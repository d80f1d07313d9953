/*
 * Keeps a process-wide flag, initially true, and announces each change through a static event with
 * a null sender.
 */
using System;

namespace JalmeZa.Core
{
    public static class LiveUpdateSetting
    {
        private static bool _enabled = true;

        public static bool Enabled
        {
            get => _enabled;
            set
            {
                // Setting the value it already has raises nothing.
                if (_enabled == value) return;
                _enabled = value;
                Changed?.Invoke(null, EventArgs.Empty);
            }
        }

        public static event EventHandler Changed;
    }
}
