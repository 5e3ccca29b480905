/*
 * Serializable holder of four folder strings; the empty constructor leaves every field null.
 */
using System;

namespace TORTEZA.MboxEngine
{
    [Serializable]
    internal class FolderInfo
    {
        internal string Name;

        internal string Id;

        internal string Path;

        internal string ParentId;

        public FolderInfo()
        {
        }
    }
}
