/*
 * Shared exception instances for common failures. Also offers helpers that read an HTTP status
 * from an exception and flatten an AggregateException into one message.
 */
using System;
using System.Net;

namespace Port
{
    public static class Exceptions
    {
        public static readonly SsoAccountException SsoAccount = new SsoAccountException();

        public static readonly BadRequestException BadRequest = new BadRequestException();

        public static readonly BadRequestException BadRequestNoUsername = new BadRequestException("You must provide a user name");

        public static readonly CancelledException Cancelled = new CancelledException();

        public static readonly LoginFailedException LoginFailed = new LoginFailedException();

        public static readonly StatusCodeException LicenseNotAvailable =
            new StatusCodeException(StatusCodeException.LicenseNotAvailableStatus, "No licenses are available for this team");

        public static readonly StatusCodeException TeamNotAvailable =
            new StatusCodeException(StatusCodeException.TeamNotAvailableStatus, "This team is not available");

        public static readonly ServerUnavailableException ServerUnavailable = new ServerUnavailableException();

        public static readonly UnauthorizedException Unauthorized = new UnauthorizedException();

        public static readonly StatusCodeException UsernameNotAllowed =
            new StatusCodeException(StatusCodeException.UsernameNotAllowedStatus, "This username can not be used with this server");

        /// <summary>
        /// Returns a status only for a StatusCodeException whose Status is a defined
        /// HttpStatusCode. BadRequest's 400 maps to HttpStatusCode.BadRequest, while codes above
        /// 10000, such as LicenseNotAvailable, give null.
        /// </summary>
        public static HttpStatusCode? GetHttpStatus(Exception ex)
        {
            var sc = ex as StatusCodeException;
            if (sc != null && Enum.IsDefined(typeof(HttpStatusCode), sc.Status))
            {
                return (HttpStatusCode)sc.Status;
            }

            return null;
        }

        /// <summary>
        /// False for any exception without a mappable status.
        /// </summary>
        internal static bool IsHttpStatus(Exception ex, HttpStatusCode code)
        {
            var status = GetHttpStatus(ex);
            if (!status.HasValue)
            {
                return false;
            }

            return status.Value == code;
        }

        /// <summary>
        /// An AggregateException becomes a new Exception whose message lists the non-empty inner
        /// messages, so inners "a" and "b" give "AggregateException len 2: a; b". The new exception
        /// has no inner exception, so the original types and stacks are lost. Other exceptions, and
        /// any failure while building the text, return the input unchanged.
        /// </summary>
        public static Exception Unwrap(Exception ex)
        {
            if (ex == null)
            {
                return null;
            }

            try
            {
                var ae = ex as AggregateException;
                if (ae != null)
                {
                    var inners = ae.InnerExceptions;
                    var es = "AggregateException len ";
                    es += inners == null ? "0" : inners.Count.ToString();
                    es += ":";
                    if (inners != null)
                    {
                        var first = true;
                        foreach (var one in inners)
                        {
                            if (one != null)
                            {
                                var msg = one.Message;
                                if (!string.IsNullOrEmpty(msg))
                                {
                                    if (!first)
                                    {
                                        es += ";";
                                    }

                                    es = es + " " + msg;
                                    first = false;
                                }
                            }
                        }
                    }

                    return new Exception(es);
                }
            }
            catch (Exception)
            {
            }

            return ex;
        }
    }
}
