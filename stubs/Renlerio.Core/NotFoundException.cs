// Stand-in for Renlerio.Core.Exceptions.NotFoundException, part of the maker's own library that is
// not available here: the exception that reading a path which names no data throws.
using System;

namespace Renlerio.Core.Exceptions
{
    /// <summary>
    /// Thrown when a requested item does not exist.
    /// </summary>
    public class NotFoundException : Exception
    {
        public NotFoundException(string message)
            : base(message)
        {
        }
    }
}
