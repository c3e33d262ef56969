/*
 * Contract for a window that shows an error message with an exit code.
 */
using System;

namespace DatevClient.Frontend.Api
{
    public interface IErrorWindow
    {
        void Show(String msg, int exitCode);
    }
}
