/*
 * Resolves the bundled libraries (Newtonsoft.Json, NAudio, WebView2) from manifest resources named
 * FenroRio.Libs.<assembly name>.dll, so FenroRio.exe runs on its own. An assembly found beside the
 * executable is left to the normal loader, which asks here only after it fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace FenroRio.Bootstrap
{
    internal static class EmbeddedAssemblyLoader
    {
        static readonly Dictionary<string, Assembly> Loaded = new(StringComparer.OrdinalIgnoreCase);
        static bool _initialized;

        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        static Assembly? OnAssemblyResolve(object? sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            lock (Loaded)
            {
                if (Loaded.TryGetValue(name, out var done)) return done;
                var self = typeof(EmbeddedAssemblyLoader).Assembly;
                using Stream? stream = self.GetManifestResourceStream("FenroRio.Libs." + name + ".dll");
                if (stream == null) return null;
                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                var asm = Assembly.Load(bytes);
                Loaded[name] = asm;
                return asm;
            }
        }
    }
}
