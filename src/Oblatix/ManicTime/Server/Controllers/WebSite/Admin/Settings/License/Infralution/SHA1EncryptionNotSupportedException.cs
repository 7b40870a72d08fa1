/*
 * Defines an exception type that carries only what Exception carries, through the three usual
 * constructors: none, a message, or a message with an inner exception.
 */
using System;
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

public class SHA1EncryptionNotSupportedException : Exception
{
    public SHA1EncryptionNotSupportedException()
    {
    }

    public SHA1EncryptionNotSupportedException(string message)
        : base (message)
    {
    }

    public SHA1EncryptionNotSupportedException(string message, Exception inner)
        : base (message, inner)
    {
    }
}
