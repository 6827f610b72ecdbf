/*
 * Supplies PdfSharpCore with fonts read from the app's asset folder. ResolveTypeface ignores the
 * requested family and maps bold and italic onto an OpenSans file name, for example
 * "OpenSans-BoldItalic.ttf" when both are set. GetFont then opens an asset of the face name it
 * receives and returns its full contents as bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfSharpCore.Fonts;


namespace XamaCurvea.Droid
{
    class AssetFontResolver : IFontResolver
    {
        private Android.Content.Res.AssetManager assets;
        public AssetFontResolver(Android.Content.Res.AssetManager assets)
        {
            this.assets = assets;
        }

        public string DefaultFontName => "OpenSans";

        public byte[] GetFont(string faceName)
        {
            byte[] bytes = null;
            // faceName is used directly as the asset path; only the underlying stream is read,
            // copied whole into memory.
            using (var reader = new System.IO.StreamReader(assets.Open(faceName)))
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    reader.BaseStream.CopyTo(ms);
                    bytes = ms.ToArray();
                }
            }
            return bytes;
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var fontName = DefaultFontName;
            if (isBold & isItalic)
                fontName += "-BoldItalic.ttf";
            else if (isBold)
                fontName += "-Bold.ttf";
            else if (isItalic)
                fontName += "-Italic.ttf";
            else
                fontName += "-Regular.ttf";

            return new FontResolverInfo(fontName);
        }
    }
}
