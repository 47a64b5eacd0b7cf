/*
 * Exception types raised by the SDK. StatusCodeException carries a numeric Status, which is either
 * an HTTP code or an SDK code above BaseStatus.
 */
using System;
using System.IO;

namespace Port
{
    public class StatusCodeException : Exception
    {
        public StatusCodeException(int status, string message) : base(message)
        {
            this.Status = status;
        }

        /// <summary>
        /// SDK codes start at 10001, above every HTTP code, so GetHttpStatus never maps them to an
        /// HttpStatusCode.
        /// </summary>
        public const int BaseStatus = 10000;
        public const int UsernameNotAllowedStatus = BaseStatus + 1;
        public const int LicenseNotAvailableStatus = BaseStatus + 2;
        public const int SsoAccountStatus = BaseStatus + 3;
        public const int TeamNotAvailableStatus = BaseStatus + 4;

        public int Status { get; private set; }

        /// <summary>
        /// UsernameNotAllowed gives "sdk/10001", and HTTP codes print the same way, e.g. "sdk/400".
        /// </summary>
        public string StatusString()
        {
            return "sdk/" + Status;
        }
    }

    public class BadRequestException : StatusCodeException
    {
        public BadRequestException() : base(400, "Bad request")
        {
        }

        public BadRequestException(string what) : base(400, $"Bad request ({what})")
        {
        }
    }

    public class SsoAccountException : StatusCodeException
    {
        internal SsoAccountException() : base(SsoAccountStatus, "This account uses SSO")
        {
        }
    }

    public class CancelledException : Exception
    {
        internal CancelledException() : base("Cancelled")
        {
        }
    }

    public class FileTooLargeException : Exception
    {
        private const long bytes_in_kb = 1024;
        private const long kb_in_mb = 1024;
        private const long mb_in_gb = 1024;

        private const long bytes_in_mb = bytes_in_kb * kb_in_mb;
        private const long bytes_in_gb = bytes_in_kb * kb_in_mb * mb_in_gb;

        public FileTooLargeException(string path, long limit) : base($"File {PrettyFile(path)} exceeds limit of {PrettySize(limit)}")
        {
        }

        public static string PrettyFile(string path) => Path.GetFileName(path);

        /// <summary>
        /// Uses the largest of GB, MB or KB that the count reaches, with up to two decimals and the
        /// current culture's decimal separator. For example, 1536 gives "1.5 KB", 1048576 gives "1
        /// MB", and 500 gives "0.49 KB". Zero or a negative count gives "0 KB".
        /// </summary>
        public static string PrettySize(long bytecount)
        {
            if (bytecount >= bytes_in_gb)
            {
                return $"{(bytecount / (double)bytes_in_gb).ToString("0.##")} GB";
            }

            if (bytecount >= bytes_in_mb)
            {
                return $"{(bytecount / (double)bytes_in_mb).ToString("0.##")} MB";
            }

            return bytecount > 0 ? $"{(bytecount / (double)bytes_in_kb).ToString("0.##")} KB" : "0 KB";
        }
    }

    public class LoginFailedException : Exception
    {
        internal LoginFailedException() : base("The login failed")
        {
        }

        internal LoginFailedException(string msg) : base($"The login failed ({msg})")
        {
        }
    }

    public class ServerUnavailableException : StatusCodeException
    {
        internal ServerUnavailableException() : base(503, "Server unavailable")
        {
        }
    }

    public class UnauthorizedException : StatusCodeException
    {
        internal UnauthorizedException() : base(401, "Unauthorized")
        {
        }
    }
}
