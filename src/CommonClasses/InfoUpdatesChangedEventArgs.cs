/*
 * Carries a VersionInfo array as event data; the constructor stores the given array reference as
 * is, null included.
 */
using CommonClasses.Routes;
using System;

namespace CommonClasses
{
    public class InfoUpdatesChangedEventArgs : EventArgs
    {
        public VersionInfo[] InfoUpdates { get; }

        public InfoUpdatesChangedEventArgs(VersionInfo[] infoUpdates)
        {
            InfoUpdates = infoUpdates;
        }
    }
}
