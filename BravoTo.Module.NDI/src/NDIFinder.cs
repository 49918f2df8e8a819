/*
 * Discovers NDI sources on the network through one native finder, created in the constructor and
 * destroyed by Dispose. Each lookup first waits for the source list to settle, then copies the
 * native source array into managed structs. FindSources turns these into name/url pairs.
 * FindSource also keeps the native struct, so a receiver can connect to it while the finder still
 * exists.
 */
using BravoTo.Module.Ndi.Models;
using BravoTo.Module.NDI.Helpers;
using NewTek;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace BravoTo.Module.NDI
{
    /// <summary>
    /// NDIFinder class is used to query available sources.
    /// </summary>
    public class NDIFinder : IDisposable
    {
        private IntPtr _findInstancePtr = IntPtr.Zero;

        public NDIFinder(bool showLocalSources = false)
        {
            _findInstancePtr = CreateFindInstancePtr(showLocalSources);
        }

        /// <summary>
        /// Dispose all allocated objects.
        /// </summary>
        public void Dispose()
        {
            DestroyFindInstancePtr(_findInstancePtr);
        }

        /// <summary>
        /// Find NDI sources
        /// </summary>
        /// <returns>Found sources.</returns>
        public List<NdiSourceInfo> FindSources()
        {
            var sourcePtrs = GetSourcePtrs();
            var result = new List<NdiSourceInfo>();

            foreach (NDIlib.source_t source in sourcePtrs)
            {
                // PtrToStringUTF8 copies the text into managed strings, so the returned list stays
                // usable after the finder is disposed.
                var name = UTF8Converter.Convert(source.p_ndi_name);
                var url = UTF8Converter.Convert(source.p_url_address);
                result.Add(new NdiSourceInfo
                {
                    Name = name,
                    Url = url
                });
            }
            return result;
        }

        internal NdiSource FindSource(string name, string url)
        {
            var sources = GetSourcePtrs()
                .Select(ParseSource);

            // Either field is enough for a match. The first matching source in the finder's order
            // wins, and null comes back when nothing matches.
            return sources.FirstOrDefault(s => s.Name == name || s.Url == url);
        }


        private IntPtr CreateFindInstancePtr(bool showLocalSources = false)
        {
            // Null groups and extra IPs leave both settings at the library defaults;
            // show_local_sources decides whether sources on this machine are listed.
            var ptrGroupsName = IntPtr.Zero;
            var ptrExtraIps = IntPtr.Zero;
            var createSettings = new NDIlib.find_create_t
            {
                p_groups = ptrGroupsName,
                show_local_sources = showLocalSources,
                p_extra_ips = ptrExtraIps
            };

            return NewTek.NDIlib.find_create_v2(ref createSettings);
        }

        private void DestroyFindInstancePtr(IntPtr ptr)
        {
            NDIlib.find_destroy(ptr);
        }

        private IEnumerable<NDIlib.source_t> GetSourcePtrs()
        {
            List<NDIlib.source_t> sources = new List<NDIlib.source_t>();
            var structSize = Marshal.SizeOf(typeof(NDIlib.source_t));

            // Waits up to 50 times with a 5000 ms timeout and stops at the first wait that reports
            // no change. A list that keeps changing is still read after the 50th wait.
            for (int i = 0; i < 50; i++)
            {
                var sourcesChanged = NDIlib.find_wait_for_sources(_findInstancePtr, 5000);

                if (sourcesChanged == false)
                {
                    break;
                }
            }

            uint noSources = 0;
            // noSources receives the element count, and the returned pointer is the start of a
            // contiguous array of source_t.
            IntPtr sourcesArrayPtr = NDIlib.find_get_current_sources(_findInstancePtr, ref noSources);

            for (int i = 0; i < noSources; ++i)
            {
                // Element i starts i * SizeOf(source_t) bytes in; e.g. with a 16-byte struct, the
                // third source (i = 2) starts at offset 32.
                var offsetByteSizeOf = i * structSize;
                var ptr = IntPtr.Add(sourcesArrayPtr, offsetByteSizeOf);

                var source = (NDIlib.source_t)Marshal.PtrToStructure(ptr, typeof(NDIlib.source_t));
                sources.Add(source);
            }

            return sources;
        }

        private NdiSourceInfo ParseSourceInfo(NDIlib.source_t source)
        {
            var name = UTF8Converter.Convert(source.p_ndi_name);
            var url = UTF8Converter.Convert(source.p_url_address);
            return new NdiSourceInfo
            {
                Name = name,
                Url = url,
            };
        }

        /// <summary>
        /// Keeps the raw source_t next to the copied strings. The pointers inside the struct still
        /// refer to memory that belongs to the finder.
        /// </summary>
        private NdiSource ParseSource(NDIlib.source_t source)
        {
            var name = UTF8Converter.Convert(source.p_ndi_name);
            var url = UTF8Converter.Convert(source.p_url_address);
            return new NdiSource
            {
                Name = name,
                Url = url,
                Source = source,
            };
        }
    }
}
