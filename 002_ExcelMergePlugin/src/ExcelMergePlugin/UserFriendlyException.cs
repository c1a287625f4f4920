/*
 * An exception type that only passes its message to the base Exception.
 */
using System;

namespace ExcelMergePlugin
{
    public class UserFriendlyException : Exception
    {
        public UserFriendlyException(string message) : base(message) { }
    }
}
