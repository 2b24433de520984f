/*
 * Exception that carries an AdbFailure category, read back through GetFailure, so callers can tell
 * unreachable hosts, protocol errors and approval outcomes apart.
 */
using System;
using CleanShieldTV;

namespace AdbClient
{
    internal sealed class AdbException : Exception
    {
        private AdbFailure failure;

        internal AdbFailure GetFailure()
        {
            return failure;
        }

        private void SetFailure(AdbFailure value)
        {
            failure = value;
        }

        internal AdbException(AdbFailure failure, string message)
            : base(message)
        {
            SetFailure(failure);
        }
    }
}
