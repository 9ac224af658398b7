/*
 * Treats an exception as critical when it, any exception in its InnerException chain, or any inner
 * exception of an AggregateException is one of a fixed set of runtime failure types.
 */
namespace GalvaRa.Core;

using System;
using System.Linq;

internal static class CoreCriticalExceptionPolicy
{
    public static bool IsCritical(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        if (failure is OutOfMemoryException
            or StackOverflowException
            or AccessViolationException
            or AppDomainUnloadedException
            or BadImageFormatException
            or CannotUnloadAppDomainException)
        {
            return true;
        }

        if (failure is AggregateException aggregate &&
            aggregate.InnerExceptions.Any(IsCritical))
        {
            return true;
        }

        // The recursion stops at an exception with no inner exception, which returns false.
        return failure.InnerException is not null && IsCritical(failure.InnerException);
    }
}
