using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using ZstdSharp.Unsafe;

namespace ZalneLin.Core
{
    // applies a zstd patch against the previous file, which serves as the prefix.
    // the previous file is mapped read-only and the result is mapped read-write
    // through to the disk, so only the patch itself goes onto the managed heap
    public static class ZstdPatch
    {
        public static unsafe void Apply(string basePath, string patchPath, string output, long size)
        {
            long baseLength = new FileInfo(basePath).Length;
            if (baseLength == 0 || size <= 0)
                // a prefix needs at least one byte, and the empty file is never patched
                throw new InvalidDataException("an empty file is never patched");

            byte[] patch = File.ReadAllBytes(patchPath);

            // The output is sized before mapping because a mapped view cannot grow the file, and
            // the view must cover every byte the patch writes.
            using (var stream = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None))
                stream.SetLength(size);

            using (var baseFile = MemoryMappedFile.CreateFromFile(basePath, FileMode.Open, null, 0, MemoryMappedFileAccess.Read))
            using (var baseView = baseFile.CreateViewAccessor(0, baseLength, MemoryMappedFileAccess.Read))
            using (var resultFile = MemoryMappedFile.CreateFromFile(output, FileMode.Open, null, size, MemoryMappedFileAccess.ReadWrite))
            using (var resultView = resultFile.CreateViewAccessor(0, size, MemoryMappedFileAccess.ReadWrite))
            {
                byte* basePointer = null, resultPointer = null;
                ZSTD_DCtx_s* context = Methods.ZSTD_createDCtx();
                try
                {
                    // Pointers are taken inside the try so the finally releases only what was
                    // actually acquired.
                    baseView.SafeMemoryMappedViewHandle.AcquirePointer(ref basePointer);
                    resultView.SafeMemoryMappedViewHandle.AcquirePointer(ref resultPointer);

                    // allow a window large enough to reach back across the whole file
                    Check(Methods.ZSTD_DCtx_setParameter(context, ZSTD_dParameter.ZSTD_d_windowLogMax, 31));
                    // The previous file acts as the prefix, so the patch must have been made
                    // against exactly these bytes; a different base gives wrong output or a zstd
                    // error.
                    Check(Methods.ZSTD_DCtx_refPrefix(context, basePointer + baseView.PointerOffset, (nuint)baseLength));

                    fixed (byte* patchPointer = patch)
                    {
                        // The capacity passed is the expected size, so a patch producing more
                        // fails instead of writing past the view.
                        nuint written = Check(Methods.ZSTD_decompressDCtx(
                            context, resultPointer + resultView.PointerOffset, (nuint)size, patchPointer, (nuint)patch.Length));
                        // A short result is rejected too, since the file already has its full
                        // length and would otherwise keep zero bytes at the end.
                        if ((long)written != size)
                            throw new InvalidDataException($"the patch made {written} bytes, not {size}");
                    }

                    // Flushing inside the try lets a failed write raise before the view is
                    // disposed.
                    resultView.Flush();
                }
                finally
                {
                    if (basePointer != null) baseView.SafeMemoryMappedViewHandle.ReleasePointer();
                    if (resultPointer != null) resultView.SafeMemoryMappedViewHandle.ReleasePointer();
                    Methods.ZSTD_freeDCtx(context);
                }
            }
        }

        /// <summary>
        /// A zstd result is either a size or an error code; callers get only sizes back.
        /// </summary>
        static nuint Check(nuint result)
        {
            if (!Methods.ZSTD_isError(result)) return result;
            throw new InvalidDataException("zstd: " + new string(Methods.ZSTD_getErrorName(result).AsSpan()));
        }
    }
}
