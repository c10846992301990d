/*
 * Lets at most one import of each type run at a time in the process: Enter claims the trimmed,
 * case-insensitive type name or throws if it is already held, and disposing the returned lease
 * frees it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace BribeVik.Framework.Excel;

public static class ImportTypeGate
{
    private static readonly ConcurrentDictionary<string, ImportTypeLease> Busy = new(StringComparer.OrdinalIgnoreCase);

    public static ImportTypeLease Enter(string importType)
    {
        if (string.IsNullOrWhiteSpace(importType))
            throw new EBizException("导入类型为空，请检查");

        var lease = new ImportTypeLease(importType.Trim());
        if (Busy.TryAdd(lease.Type, lease))
            return lease;

        throw new EBizException("该类型导入正在进行中，请等待完成后重试");
    }

    public sealed class ImportTypeLease : IDisposable
    {
        private int _disposed;

        public string Type { get; }

        internal ImportTypeLease(string type)
        {
            Type = type;
        }

        public void Dispose()
        {
            // The exchange makes sure repeated Dispose calls remove the entry only once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Busy.TryRemove(Type, out _);
        }
    }
}
