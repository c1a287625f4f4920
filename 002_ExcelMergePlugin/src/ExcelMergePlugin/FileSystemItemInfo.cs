/*
 * Holds one scanned file or folder: name, path, type, times and size, with Parent and Children
 * able to link items into a tree.
 */
using System;
using System.Collections.Generic;

namespace ExcelMergePlugin
{
    /// <summary>One scanned file or folder of 文件信息管理; folders hold their children.</summary>
    public class FileSystemItemInfo
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public bool IsDirectory { get; set; }
        public string Type { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public long Size { get; set; }
        public FileSystemItemInfo Parent { get; set; }
        /// <summary>
        /// Children starts empty and can only be filled, never replaced; nothing here keeps it in
        /// step with each child's Parent.
        /// </summary>
        public List<FileSystemItemInfo> Children { get; } = new List<FileSystemItemInfo>();
    }
}
