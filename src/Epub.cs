/*
 * Opens an e-book archive by reading the zip central directory directly and extracting single
 * entries, then builds a plain-text version of the book. Abrir reads the whole file and caches its
 * bytes and entry index for one path at a time, so repeated Leer calls on the same book reuse them
 * and a different path replaces the cache. Convertir follows container.xml to the package file,
 * takes title and author from it, maps item ids to resolved paths, then walks the reading order
 * and converts each chapter with Html. The joined text is finally trimmed to the part between the
 * START and END licence markers, when they are present.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;

namespace BibliotecaMod
{
    // Lee un epub con código puro. Un epub es un zip con xhtml: esto abre el zip
    // por su directorio central y lee los archivos que necesita. Los nombres de
    // archivo del epub van en UTF-8.
    public static class Epub
    {
        /// <summary>
        /// One central-directory record: compression method, compressed size and offset of the
        /// entry's local header.
        /// </summary>
        class Entrada { public int Metodo, Tam, Pos; }

        /// <summary>
        /// Single-archive cache shared by all callers; only the last successfully indexed path is
        /// kept.
        /// </summary>
        static string rutaCache;
        static byte[] datosCache;
        static Dictionary<string, Entrada> indiceCache;

        static bool Abrir (string ruta)
        {
            if (ruta == rutaCache && datosCache != null) return true;
            try
            {
                byte[] todo = File.ReadAllBytes(ruta);
                Dictionary<string, Entrada> idx = Indice(todo);
                if (idx == null) return false;
                // The cache is replaced only after the index parses, so a failed open leaves the
                // previous archive cached.
                rutaCache = ruta; datosCache = todo; indiceCache = idx;
                return true;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("EPUB: no puedo abrir " + ruta + ": " + ex.Message); return false; }
        }

        /// <summary>
        /// Little-endian reads; U32 yields a negative int for values of 2^31 or more.
        /// </summary>
        static int U16 (byte[] b, int i) { return b[i] | (b[i + 1] << 8); }
        static int U32 (byte[] b, int i) { return b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24); }

        static Dictionary<string, Entrada> Indice (byte[] z)
        {
            int fin = -1;
            // Scans backwards for the end-of-central-directory signature, starting 22 bytes from
            // the end (its minimum size) and going back about 70000 bytes, which covers a trailing
            // comment of up to 65535 bytes.
            for (int i = z.Length - 22; i >= 0 && i >= z.Length - 70000; i--)
                if (U32(z, i) == 0x06054b50) { fin = i; break; }
            if (fin < 0) return null;
            // Entry count at offset 10 and central directory start at offset 16 of the end record.
            int n = U16(z, fin + 10);
            int pos = U32(z, fin + 16);
            Dictionary<string, Entrada> d = new Dictionary<string, Entrada>();
            // Stops after n records, at a wrong signature, or when a 46-byte fixed header would
            // run past the data.
            for (int k = 0; k < n && pos + 46 <= z.Length; k++)
            {
                if (U32(z, pos) != 0x02014b50) break;
                int met = U16(z, pos + 10), tam = U32(z, pos + 20);
                int nl = U16(z, pos + 28), ex = U16(z, pos + 30), cm = U16(z, pos + 32);
                int loc = U32(z, pos + 42);
                string nombre = Encoding.UTF8.GetString(z, pos + 46, nl);
                // A repeated name overwrites the earlier record.
                d[nombre] = new Entrada { Metodo = met, Tam = tam, Pos = loc };
                // Skips the fixed part plus the variable fields: a 20-byte name with no extra or
                // comment advances 66 bytes.
                pos += 46 + nl + ex + cm;
            }
            return d;
        }

        // saca un archivo de dentro
        public static byte[] Leer (string ruta, string nombre)
        {
            if (!Abrir(ruta)) return null;
            Entrada e;
            if (!indiceCache.TryGetValue(nombre, out e)) return null;
            byte[] b = datosCache;
            // Data starts after the 30-byte local header plus the name and extra lengths read from
            // the local header itself, which can differ from the central-directory lengths.
            int desde = e.Pos + 30 + U16(b, e.Pos + 26) + U16(b, e.Pos + 28);
            if (e.Metodo == 0)
            {
                byte[] sal = new byte[e.Tam];
                Array.Copy(b, desde, sal, 0, e.Tam);
                return sal;
            }
            // Only stored (0) and deflated (8) entries are supported; any other method gives null.
            if (e.Metodo != 8) return null;
            // Raw deflate over exactly the compressed bytes; the output size is not known ahead,
            // so it is copied into a growing stream.
            using (DeflateStream ds = new DeflateStream(new MemoryStream(b, desde, e.Tam), CompressionMode.Decompress))
            using (MemoryStream ms = new MemoryStream())
            {
                ds.CopyTo(ms);
                return ms.ToArray();
            }
        }

        static string Texto (string ruta, string nombre)
        {
            byte[] x = Leer(ruta, nombre);
            return x == null ? null : Encoding.UTF8.GetString(x);
        }

        static string Carpeta (string nombre)
        {
            int i = nombre.LastIndexOf('/');
            // Keeps the trailing slash so it can be prefixed directly: "OEBPS/content.opf" gives
            // "OEBPS/", a bare name gives "".
            return i < 0 ? "" : nombre.Substring(0, i + 1);
        }

        static string Juntar (string carpeta, string rel)
        {
            // Drops any fragment and percent-decodes. Example: folder "OEBPS/Text/" with
            // "../Images/a%20b.jpg#x" gives parts OEBPS, Text, .., Images, a b.jpg; at ".." the
            // pair Text, .. is removed, giving "OEBPS/Images/a b.jpg".
            rel = Uri.UnescapeDataString(rel.Split('#')[0]);
            List<string> partes = new List<string>((carpeta + rel).Split('/'));
            for (int i = 0; i < partes.Count; i++)
            {
                if (partes[i] == "." || partes[i] == "") { partes.RemoveAt(i); i--; continue; }
                // A ".." in the first position has nothing to cancel and is kept.
                if (partes[i] == ".." && i > 0) { partes.RemoveRange(i - 1, 2); i -= 2; }
            }
            return string.Join("/", partes.ToArray());
        }

        /// <summary>
        /// Attribute name of word characters, colons or hyphens; the value may be in either quote
        /// but cannot contain either quote character.
        /// </summary>
        static readonly Regex atributo = new Regex("([\\w:-]+)\\s*=\\s*[\"']([^\"']*)[\"']");

        static Dictionary<string, string> Atributos (string etiqueta)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (Match m in atributo.Matches(etiqueta))
                d[m.Groups[1].Value.ToLowerInvariant()] = m.Groups[2].Value;
            return d;
        }

        // devuelve el texto del epub; si no puede, null
        public static string Convertir (string ruta, out string titulo, out string autor)
        {
            titulo = null; autor = null;
            string container = Texto(ruta, "META-INF/container.xml");
            if (container == null) return null;
            // Takes the first full-path attribute, and only in double quotes.
            Match mrutaOpf = Regex.Match(container, "full-path\\s*=\\s*\"([^\"]+)\"");
            if (!mrutaOpf.Success) return null;
            string opfRuta = mrutaOpf.Groups[1].Value;
            string opf = Texto(ruta, opfRuta);
            if (opf == null) return null;
            // Package hrefs are relative to the package file's folder.
            string carpeta = Carpeta(opfRuta);

            // Lazy match across lines takes the first title only; Limpio removes inner markup and
            // entities.
            Match mt = Regex.Match(opf, "<dc:title[^>]*>(.*?)</dc:title>", RegexOptions.Singleline);
            if (mt.Success) titulo = Limpio(mt.Groups[1].Value);
            Match ma = Regex.Match(opf, "<dc:creator[^>]*>(.*?)</dc:creator>", RegexOptions.Singleline);
            if (ma.Success) autor = Limpio(ma.Groups[1].Value);

            // índice de los items y el orden de lectura
            Dictionary<string, string> hrefPorId = new Dictionary<string, string>();
            // The word boundary keeps itemref tags out of this match; items lacking id or href are
            // skipped.
            foreach (Match m in Regex.Matches(opf, "<item\\b[^>]*>"))
            {
                Dictionary<string, string> a = Atributos(m.Value);
                string id, href;
                if (a.TryGetValue("id", out id) && a.TryGetValue("href", out href))
                    hrefPorId[id] = Juntar(carpeta, href);
            }
            StringBuilder libro = new StringBuilder();
            // Itemrefs are taken in document order, which is the reading order; unknown ids or
            // unreadable chapters are skipped silently.
            foreach (Match m in Regex.Matches(opf, "<itemref\\b[^>]*>"))
            {
                Dictionary<string, string> a = Atributos(m.Value);
                string id;
                if (!a.TryGetValue("idref", out id)) continue;
                string href;
                if (!hrefPorId.TryGetValue(id, out href)) continue;
                string cap = Texto(ruta, href);
                if (cap == null) continue;
                // Each chapter uses its own folder so its image paths resolve relative to the
                // chapter file.
                libro.Append(Html(cap, Carpeta(href))).Append("\n\n");
            }
            string texto = libro.ToString();

            // Gutenberg mete la licencia antes y después
            int fin = texto.IndexOf("*** END OF");
            // Cutting at END first means the START search only looks at the text before it.
            if (fin >= 0) texto = texto.Substring(0, fin);
            int inicio = texto.IndexOf("*** START OF");
            if (inicio >= 0)
            {
                int salto = texto.IndexOf('\n', inicio);
                // Skips the rest of the START line; if no newline follows it, the text is kept
                // unchanged.
                texto = salto < 0 ? texto : texto.Substring(salto + 1);
            }
            return texto;
        }

        static string Limpio (string x)
        {
            // Example: "<b>Moby</b>\n  Dick" becomes "Moby Dick".
            x = Regex.Replace(x, "<[^>]+>", "");
            x = WebUtility.HtmlDecode(x);
            return Regex.Replace(x, "\\s+", " ").Trim();
        }

        // HTML a texto, sin ilustraciones pero marcando dónde estaban
        static string Html (string h, string carpeta)
        {
            h = Regex.Replace(h, "<head\\b.*?</head>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            // The backreference makes the closing tag match the opening one.
            h = Regex.Replace(h, "<(script|style)\\b.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            // el salto de línea que trae el xhtml no significa nada: es del editor que lo haya escrito, o sea que lo trato como un espacio y punto
            h = Regex.Replace(h, "\\s+", " ");
            // Runs before headings are handled, so a heading sees the marker instead of the tag;
            // the first of src, xlink:href and href is used, and an image with none becomes a
            // space.
            h = Regex.Replace(h, "<(img|image)\\b[^>]*>", (Match m) =>
            {
                Dictionary<string, string> a = Atributos(m.Value);
                string href;
                if (!a.TryGetValue("src", out href) && !a.TryGetValue("xlink:href", out href) && !a.TryGetValue("href", out href))
                    return " ";
                return "\n\n[img: " + Juntar(carpeta, href) + "]\n\n";
            }, RegexOptions.IgnoreCase);
            // los títulos van solos, separados por líneas en blanco
            h = Regex.Replace(h, "<h[1-6]\\b[^>]*>(.*?)</h[1-6]>", (Match m) =>
            {
                // Markers are lifted out ahead of the heading text. Example: "[img: a.png] Chapter
                // I" yields the marker paragraph, then "## Chapter I".
                string dentro = m.Groups[1].Value;
                StringBuilder imgs = new StringBuilder();
                foreach (Match im in Regex.Matches(dentro, "\\[img: [^\\]]+\\]")) imgs.Append("\n\n").Append(im.Value).Append("\n\n");
                string txt = Limpio(Regex.Replace(dentro, "\\[img: [^\\]]+\\]", " "));
                return imgs.ToString() + (txt.Length > 0 ? "\n\n## " + txt + "\n\n" : "");
            }, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            // Line breaks inside a paragraph become plain spaces.
            h = Regex.Replace(h, "<br\\s*/?>", " ", RegexOptions.IgnoreCase);
            // Block ends and rules all become the "\n\n" separator split on below.
            h = Regex.Replace(h, "</(p|div|li|blockquote|tr|section|header|footer|figure|figcaption)>|<hr\\b[^>]*>", "\n\n", RegexOptions.IgnoreCase);
            // Markers use brackets rather than angle brackets, so they survive this tag strip.
            h = Regex.Replace(h, "<[^>]+>", "");
            // Decoding after stripping keeps encoded "&lt;" text from being removed as a tag.
            h = WebUtility.HtmlDecode(h);
            // los espacios indivisibles pasan a espacios normales
            StringBuilder o = new StringBuilder();
            foreach (string par in h.Split(new[] { "\n\n" }, StringSplitOptions.None))
            {
                string p = par.Replace('\u00A0', ' ').Trim();
                // Empty pieces from adjacent separators are dropped, so paragraphs end up
                // separated by exactly one blank line.
                if (p.Length > 0) o.Append(p).Append("\n\n");
            }
            return o.ToString();
        }
    }
}
