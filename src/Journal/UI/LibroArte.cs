/*
 * Loads the book background texture from an embedded PNG on first access and caches it. The
 * _intentado flag makes later gets return the stored texture, or null after a failure, without
 * trying again. Decoding goes through a reflected ImageConversion.LoadImage call.
 */
using System.IO;
using UnityEngine;

namespace PRIRONOR.Journal.UI
{
    internal static class LibroArte
    {
        private static Texture2D _fondo;
        private static bool _intentado;

        internal static Texture2D Fondo
        {
            get
            {
                if (_intentado) return _fondo;
                // The flag is set before loading, so a missing resource or a failed decode is not
                // retried on every access.
                _intentado = true;
                try
                {
                    using (Stream stream = ModuleResources.Open(typeof(LibroArte).Assembly, "Diario/libro-nordico.png"))
                    {
                        if (stream == null) return null;
                        using (MemoryStream memory = new MemoryStream())
                        {
                            stream.CopyTo(memory);
                            // The 2x2 size is a placeholder; LoadImage resizes the texture to the
                            // image's dimensions.
                            _fondo = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                            {
                                hideFlags = HideFlags.HideAndDontSave,
                                wrapMode = TextureWrapMode.Clamp,
                                filterMode = FilterMode.Bilinear
                            };
                            // The type is looked up by name at run time with throwOnError true, so
                            // a missing module throws into the catch below. The final true
                            // argument is markNonReadable.
                            object result = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true)
                                .GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) })
                                .Invoke(null, new object[] { _fondo, memory.ToArray(), true });
                            // A false result means the bytes could not be decoded, so the
                            // placeholder texture is destroyed and null is cached.
                            if (!(bool)result)
                            {
                                Object.Destroy(_fondo);
                                _fondo = null;
                            }
                        }
                    }
                }
                catch (System.Exception exception)
                {
                    if (_fondo != null) Object.Destroy(_fondo);
                    _fondo = null;
                    Debug.LogWarning("MT.Journal: artwork unavailable: " + exception.Message);
                }
                return _fondo;
            }
        }
    }
}
