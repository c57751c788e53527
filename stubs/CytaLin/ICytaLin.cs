// Stand-in for the maker's CytaLin logging library (not served by any registry): the log
// interface that CynoRia writes to.
using System;

namespace CytaLin.Commons.Interfaces
{
    public interface ICytaLin
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception exception = null);
    }
}
