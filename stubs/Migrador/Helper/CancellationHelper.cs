// Stand-in for the Migrador library: the cancellation flags of running migrations.
using System;

namespace Migrador.Helper
{
    public static class CancellationHelper
    {
        public static void removeCancellation(string guidProcess)
        {
            throw new NotImplementedException("issue 7: migration");
        }
    }
}
