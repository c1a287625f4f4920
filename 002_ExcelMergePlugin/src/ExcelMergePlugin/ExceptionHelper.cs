using System;
using System.Reflection;

namespace ExcelMergePlugin
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// Strips the wrappers that reflection and tasks put around the real error, so messages
        /// show the exception that was actually thrown.
        /// </summary>
        public static Exception Unwrap(Exception ex)
        {
            while ((ex is TargetInvocationException || ex is AggregateException) && ex.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }
    }
}
