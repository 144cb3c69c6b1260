/*
 * Wraps single values as event data: three types carry a bool flag and one an int day, each fixed
 * at construction and exposed through a get-only property.
 */
using System;

namespace CommonClasses
{
    public class NeedUpdateLoadEventArgs : EventArgs
    {
        public bool NeedUpdateLoad { get; }

        public NeedUpdateLoadEventArgs(bool needUpdateLoad)
        {
            NeedUpdateLoad = needUpdateLoad;
        }
    }

    public class UpdateLoadErrorEventArgs : EventArgs
    {
        public bool UpdateLoadError { get; }

        public UpdateLoadErrorEventArgs(bool updateLoadError)
        {
            UpdateLoadError = updateLoadError;
        }
    }

    public class UpdateIsReadyEventArgs : EventArgs
    {
        public bool UpdateIsReady { get; }

        public UpdateIsReadyEventArgs(bool updateIsReady)
        {
            UpdateIsReady = updateIsReady;
        }
    }

    public class ChangeUpdateDayEventArgs : EventArgs
    {
        /// <summary>
        /// Any int value, zero or negative included, is accepted, since the constructor does no
        /// range check.
        /// </summary>
        public int UpdateDay { get; }

        public ChangeUpdateDayEventArgs(int updateDay)
        {
            UpdateDay = updateDay;
        }
    }
}
