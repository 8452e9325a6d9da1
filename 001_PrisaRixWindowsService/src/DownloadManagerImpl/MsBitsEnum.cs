/*
 * Adapts a reset/next/count enumerator, such as the BITS COM enumerators, to IEnumerable<T>. Each
 * enumeration resets the source, reads the count once, then calls next that many times.
 */
namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    public class MsBitsEnum<T> : IEnumerable<T>
    {
        private readonly Action _reset;
        private readonly Func<T> _next;
        private readonly Func<int> _count;

        public MsBitsEnum(Action reset, Func<T> next, Func<int> count)
        {
            _reset = reset;
            _next = next;
            _count = count;
        }

        public IEnumerator<T> GetEnumerator()
        {
            _reset();
            // The count is read once after reset, so items added later in the enumeration are not
            // seen.
            var upperbound = _count();
            for (var i = 0; i < upperbound; i++)
                yield return _next();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
