/*
 * The plug-in's start: BepInEx creates it, and Awake binds the settings, finds the plug-in's
 * folder under the plug-ins folder and lists the books (the blank book first, then one per .txt or
 * .epub file of the books folder, in name order). The blank book's file choice is kept under its
 * save id in a small file there. OnGUI draws the file list that a blank book opens, the covers
 * queued in TapasPendientes and, while a book is open and its pages are dirty, the spread that
 * amount points at. A book is laid out once: paragraphs wrapped to a fixed width, a fixed number of
 * lines a page, a "## " heading starting a new page and an "[img: path]" marker on a page of its
 * own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BibliotecaMod
{
    [BepInPlugin("bibliotecamod", "BibliotecaMod", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ManualLogSource Log;

        // Dónde va el lienzo en el caballete, en el espacio del caballete, y cuánto más gira.
        public static ConfigEntry<Vector3> LienzoPos, LienzoGiro;
        public static ConfigEntry<float> DistLectura, LibroManoDist, LeerAlto, LibroManoAlto;

        /// <summary>
        /// The blank book at index 0, then one per file of the books folder; a prefab's libro picks one.
        /// </summary>
        public static readonly List<DatosLibro> Libros = new List<DatosLibro>();
        public static readonly List<LibroItem> TapasPendientes = new List<LibroItem>();

        public static LibroItem Leyendo;       // el libro abierto, o null
        public static bool PaginasSucias;      // hay que pintar otra vez las dos páginas
        public static RenderTexture PagIzq, PagDer;

        private static string carpeta;         // la del plugin, dentro de la de plugins
        private static LibroItem eligiendo;    // el libro en blanco con la lista abierta
        private static string[] archivosLista;
        private static GUIStyle estiloTexto, estiloTitulo;

        // Cómo se reparte el texto: caracteres por línea, líneas por página y las que ocupa un título.
        private const int Ancho = 40, LineasPagina = 20, LineasTitulo = 3;
        private const float AltoLinea = 32f;

        public class DatosLibro
        {
            public bool EnBlanco;
            public string Nombre, Autor, Archivo, Texto;
            public float Grosor;
            public Mesh Abierto, Cerrado;
            internal List<Pagina> paginas;     // se reparte una sola vez
        }

        internal class Pagina
        {
            public string Titulo, Imagen;
            public readonly List<string> Lineas = new List<string>();
            public Texture2D Textura;
        }

        void Awake()
        {
            Log = Logger;
            LienzoPos = Config.Bind("Caballete", "LienzoPos", new Vector3(0f, 1.1f, 0.06f), "Where the canvas sits, in the easel's own space");
            LienzoGiro = Config.Bind("Caballete", "LienzoGiro", new Vector3(-12f, 0f, 0f), "Extra turn of the canvas on the easel, in degrees");
            DistLectura = Config.Bind("Libros", "DistLectura", 0.30f, "Reading distance, 0.15 to 0.45");
            LibroManoDist = Config.Bind("Libros", "LibroManoDist", 0.6f, "Distance of a closed book in hand");
            LeerAlto = Config.Bind("Libros", "LeerAlto", 0f, "Height of an open book");
            LibroManoAlto = Config.Bind("Libros", "LibroManoAlto", -0.2f, "Height of a closed book in hand");
            estiloTexto = new GUIStyle { fontSize = 20 };
            estiloTexto.normal.textColor = Color.black;
            estiloTitulo = new GUIStyle { fontSize = 30, fontStyle = FontStyle.Bold, wordWrap = true };
            estiloTitulo.normal.textColor = Color.black;

            carpeta = Path.Combine(Paths.PluginPath, "BibliotecaMod");
            Libros.Clear();
            TapasPendientes.Clear();
            Leyendo = null;
            // Faltan los modelos del libro: una malla vacía hace de abierto y de cerrado.
            DatosLibro blanco = new DatosLibro
            {
                EnBlanco = true, Nombre = "Libro en blanco", Grosor = 0.03f,
                Abierto = new Mesh { name = "libro abierto" }, Cerrado = new Mesh { name = "libro cerrado" }
            };
            Libros.Add(blanco);
            foreach (string archivo in ArchivosLibros()) Libros.Add(LibroPropio(blanco, archivo));
            Log.LogInfo("BIBLIOTECA: " + (Libros.Count - 1) + " libros en " + CarpetaLibros());
        }

        private static string CarpetaLibros() { return Path.Combine(carpeta, "Libros"); }

        public static string CarpetaCuadros() { return Path.Combine(carpeta, "Cuadros"); }

        private static string[] ArchivosLibros()
        {
            if (!Directory.Exists(CarpetaLibros())) return new string[0];
            return Directory.GetFiles(CarpetaLibros())
                .Where(a => a.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || a.EndsWith(".epub", StringComparison.OrdinalIgnoreCase))
                .OrderBy(a => a, StringComparer.Ordinal).ToArray();
        }

        // Un libro propio: las mallas y el grosor del de base, el texto del archivo.
        public static DatosLibro LibroPropio(DatosLibro libroBase, string archivo)
        {
            DatosLibro d = new DatosLibro
            {
                Archivo = archivo, Nombre = Path.GetFileNameWithoutExtension(archivo), Texto = "",
                Grosor = libroBase.Grosor, Abierto = libroBase.Abierto, Cerrado = libroBase.Cerrado
            };
            string texto = null, titulo = null, autor = null;
            try
            {
                texto = archivo.EndsWith(".epub", StringComparison.OrdinalIgnoreCase)
                    ? Epub.Convertir(archivo, out titulo, out autor) : File.ReadAllText(archivo, Encoding.UTF8);
            }
            catch (Exception ex) { Log.LogWarning("BIBLIOTECA: " + ex.Message); }
            if (texto == null) { Log.LogWarning("BIBLIOTECA: no he podido leer " + archivo); return d; }
            d.Texto = texto;
            if (!string.IsNullOrEmpty(titulo)) d.Nombre = titulo;
            d.Autor = autor;
            return d;
        }

        // ---- Lo elegido para cada libro en blanco, por su identificador ----
        private static string ArchivoElegidos() { return Path.Combine(carpeta, "elegidos.txt"); }

        private static Dictionary<int, string> Elegidos()
        {
            Dictionary<int, string> d = new Dictionary<int, string>();
            if (!File.Exists(ArchivoElegidos())) return d;
            foreach (string linea in File.ReadAllLines(ArchivoElegidos(), Encoding.UTF8))
            {
                string[] partes = linea.Split(new[] { '\t' }, 2);
                int id;
                if (partes.Length == 2 && int.TryParse(partes[0], out id)) d[id] = partes[1];
            }
            return d;
        }

        public static void GuardarArchivo(int id, string archivo)
        {
            Dictionary<int, string> d = Elegidos();
            d[id] = archivo;
            Directory.CreateDirectory(carpeta);
            File.WriteAllLines(ArchivoElegidos(), d.Select(p => p.Key + "\t" + p.Value).ToArray(), Encoding.UTF8);
        }

        public static string ArchivoGuardado(int id)
        {
            string archivo;
            return Elegidos().TryGetValue(id, out archivo) ? archivo : null;
        }

        // ---- Las páginas ----
        private static List<Pagina> Paginas(DatosLibro d)
        {
            if (d.paginas != null) return d.paginas;
            List<Pagina> paginas = new List<Pagina>();
            Pagina pag = null;
            int libres = 0;   // líneas que quedan en pag
            foreach (string trozo in Regex.Split((d.Texto ?? "").Replace("\r", ""), "\n\\s*\n"))
            {
                string par = Regex.Replace(trozo, "\\s+", " ").Trim();
                if (par.Length == 0) continue;
                Match img = Regex.Match(par, "^\\[img: (.+)\\]$");
                if (img.Success)
                {
                    // La ilustración va sola en su página.
                    paginas.Add(new Pagina { Imagen = img.Groups[1].Value });
                    pag = null;
                    continue;
                }
                if (par.StartsWith("## "))
                {
                    pag = new Pagina { Titulo = par.Substring(3) };
                    paginas.Add(pag);
                    libres = LineasPagina - LineasTitulo;
                    continue;
                }
                // Una línea en blanco entre párrafos, menos arriba de la página.
                if (pag != null && pag.Lineas.Count > 0 && libres > 0) { pag.Lineas.Add(""); libres--; }
                foreach (string linea in Partir(par))
                {
                    if (pag == null || libres == 0) { pag = new Pagina(); paginas.Add(pag); libres = LineasPagina; }
                    pag.Lineas.Add(linea);
                    libres--;
                }
            }
            return d.paginas = paginas;
        }

        private static IEnumerable<string> Partir(string par)
        {
            StringBuilder linea = new StringBuilder();
            foreach (string palabra in par.Split(' '))
            {
                if (linea.Length > 0 && linea.Length + 1 + palabra.Length > Ancho) { yield return linea.ToString(); linea.Length = 0; }
                if (linea.Length > 0) linea.Append(' ');
                linea.Append(palabra);
            }
            if (linea.Length > 0) yield return linea.ToString();
        }

        /// <summary>
        /// Number of spreads (pages 2n and 2n+1); an empty book still has one.
        /// </summary>
        public static int Pliegos(DatosLibro d)
        {
            return Math.Max(1, (Paginas(d).Count + 1) / 2);
        }

        // El color de cada píxel de un lienzo nuevo (x = i % 1024, y = i / 1024): blanco.
        public static Color32 Base(int i)
        {
            return new Color32(255, 255, 255, 255);
        }

        // ---- Lo que se dibuja ----
        public static void AbrirLista(LibroItem libro)
        {
            eligiendo = libro;
            archivosLista = ArchivosLibros();
        }

        private static void Lista()
        {
            float y = 40f;
            foreach (string archivo in archivosLista)
            {
                if (GUI.Button(new Rect(40f, y, 420f, 30f), Path.GetFileName(archivo)))
                {
                    LibroItem libro = eligiendo;
                    eligiendo = null;
                    libro.Elegir(archivo, true);
                    libro.AbrirYa();
                    return;
                }
                y += 34f;
            }
            if (GUI.Button(new Rect(40f, y + 10f, 420f, 30f), "Cerrar")) eligiendo = null;
        }

        private static void Empezar(RenderTexture rt, Color fondo)
        {
            RenderTexture.active = rt;
            GL.Clear(true, true, fondo);
        }

        private static void DibujarPagina(RenderTexture rt, DatosLibro d, Pagina pag)
        {
            Empezar(rt, new Color(0.96f, 0.93f, 0.84f));
            if (pag == null) return;
            Rect caja = new Rect(32f, 40f, rt.width - 64f, rt.height - 80f);
            if (pag.Imagen != null)
            {
                if (pag.Textura == null)
                {
                    pag.Textura = new Texture2D(2, 2);
                    byte[] datos = Epub.Leer(d.Archivo, pag.Imagen);
                    if (datos == null || !pag.Textura.LoadImage(datos)) Log.LogWarning("BIBLIOTECA: no puedo leer la imagen " + pag.Imagen);
                }
                GUI.DrawTexture(caja, pag.Textura);
                return;
            }
            float y = caja.y;
            if (pag.Titulo != null)
            {
                GUI.Label(new Rect(caja.x, y, caja.width, LineasTitulo * AltoLinea), pag.Titulo, estiloTitulo);
                y += LineasTitulo * AltoLinea;
            }
            foreach (string linea in pag.Lineas)
            {
                if (linea.Length > 0) GUI.Label(new Rect(caja.x, y, caja.width, AltoLinea), linea, estiloTexto);
                y += AltoLinea;
            }
        }

        void OnGUI()
        {
            if (eligiendo != null) Lista();
            // En una textura solo se pinta al repintar.
            if (Event.current.type != EventType.Repaint) return;
            RenderTexture antes = RenderTexture.active;

            foreach (LibroItem libro in TapasPendientes.ToArray())
            {
                TapasPendientes.Remove(libro);
                if (libro == null) continue;   // destruido
                if (libro.Tapa == null) libro.Tapa = new RenderTexture(256, 384, 0);
                if (!libro.Tapa.IsCreated()) libro.Tapa.Create();
                DatosLibro d = libro.Datos;
                Empezar(libro.Tapa, new Color(0.78f, 0.66f, 0.46f));
                GUI.Label(new Rect(16f, 60f, 224f, 180f), d.Nombre, estiloTitulo);
                if (!string.IsNullOrEmpty(d.Autor)) GUI.Label(new Rect(16f, 280f, 224f, 60f), d.Autor, estiloTexto);
                libro.PonerTapa();
            }

            if (PaginasSucias && Leyendo != null)
            {
                DatosLibro d = Leyendo.Datos;
                List<Pagina> paginas = Paginas(d);
                int n = Mathf.RoundToInt(Leyendo.amount);
                if (PagIzq == null) PagIzq = new RenderTexture(512, 768, 0);
                if (PagDer == null) PagDer = new RenderTexture(512, 768, 0);
                DibujarPagina(PagIzq, d, 2 * n < paginas.Count ? paginas[2 * n] : null);
                DibujarPagina(PagDer, d, 2 * n + 1 < paginas.Count ? paginas[2 * n + 1] : null);
                Leyendo.PonerPaginas();
                PaginasSucias = false;
            }
            RenderTexture.active = antes;
        }
    }
}
