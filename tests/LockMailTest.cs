/*
 * Checks that LockMail is exclusive: while one instance holds the lock, every other TryLock fails,
 * even after a losing instance is disposed, and disposing the holder frees the lock again.
 */
using Xunit;

namespace briveTra.Tests
{
    public class LockMailTest
    {
        [Fact]
        public void OneInstanceHoldsTheLockUntilItIsDisposed()
        {
            LockMail first = new LockMail();
            Assert.True(first.TryLock());

            LockMail second = new LockMail();
            Assert.False(second.TryLock());
            second.Dispose();
            Assert.False(new LockMail().TryLock());

            first.Dispose();
            using (LockMail third = new LockMail())
            {
                Assert.True(third.TryLock());
            }
        }
    }
}
