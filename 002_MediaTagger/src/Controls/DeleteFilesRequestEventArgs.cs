/*
 * Event data naming the files a deletion is requested for; the list is kept as it was passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MediaTagger.Controls
{
    public class DeleteFilesRequestEventArgs : EventArgs
    {
        public List<FileInfo> Files { get; }

        public DeleteFilesRequestEventArgs(List<FileInfo> files)
        {
            Files = files;
        }
    }
}
