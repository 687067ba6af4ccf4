// Hace de BepInEx, del motor y del jugador con los sustitutos de stubs/ y enseña cada trabajo del
// plugin. Trabaja sobre una copia de la carpeta que se le da, para no tocar los archivos de nadie.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BibliotecaMod;
using UnityEngine;
using static Escena;

// Copies the given folder into a fresh plug-ins folder under the temp folder and points
// Paths.PluginPath at it before Arrancar, because Plugin.Awake builds its own folder from that
// path. Each section then builds items with Objeto, drives them through the GoPointer hand and
// runs frames with Pasos before reading results, so the plug-in's per-frame code has had its turn.
// The sections share the hand, the blank book with id 101 and the copied folder; the second
// Arrancar reads that same folder back. It exits with 1 on a wrong argument or when the list shows
// no book file, and with 0 after the last section.
if (args.Length != 1 || !Directory.Exists(args[0]))
{
    Console.WriteLine("Uso: dotnet run --project examples/Ejemplo -- <carpeta del plugin>");
    return 1;
}
// The process id keeps runs apart; this program never deletes the copy, so each run leaves one
// behind.
string plugins = Path.Combine(Path.GetTempPath(), "biblioteca-ejemplo-" + Environment.ProcessId);
string carpeta = Path.Combine(plugins, "BibliotecaMod");
// Subfolders are kept with their relative paths, so args[0]/Libros becomes carpeta/Libros, the
// folder Plugin lists books from.
foreach (string a in Directory.GetFiles(args[0], "*", SearchOption.AllDirectories))
{
    string destino = Path.Combine(carpeta, Path.GetRelativePath(args[0], a));
    Directory.CreateDirectory(Path.GetDirectoryName(destino));
    File.Copy(a, destino);
}
// Plugin appends "BibliotecaMod" to this path, which is why the copy was made under that name.
Paths.PluginPath = plugins;
Console.WriteLine("Carpeta del plugin (copia): " + carpeta);

GoPointer mano = Arrancar();

Console.WriteLine("\n== Libro en blanco ==");
LibroItem blanco = Objeto<LibroItem>("libro", 101, new Vector3(5f, 1f, 0f));
// Even a short Pasos runs at least one frame, since its loop also runs for t = 0.
Pasos(0.1f);
// The item is not held yet; the check counts GUI buttons, so any button here would mean the list
// opened without a hand.
blanco.OnAltActivate();
Console.WriteLine("Alt sin tenerlo en la mano: " + (GUI.Buttons.Count == 0 ? "no pasa nada" : "¡lista abierta!"));
mano.PickUpItem(blanco);
mano.AltActivate();
// Pasos(0f) steps exactly one frame, which gives OnGUI, where Plugin draws the list, a turn before
// the buttons are read.
Pasos(0f);
Console.WriteLine("Lista: " + string.Join(" | ", GUI.Buttons));
// Lista draws one button per .txt or .epub file and then a Cerrar button, so fewer than two
// buttons means no book file was copied.
if (GUI.Buttons.Count < 2) { Console.WriteLine("No hay libros en " + Path.Combine(args[0], "Libros")); return 1; }
// The first button is the first file in ordinal name order; in Lista pressing it calls Elegir and
// then AbrirYa on the book.
GUI.Press(GUI.Buttons[0]);
Pasos(0f);
Console.WriteLine($"Elegido: {blanco.name}; tapa: {string.Join(" / ", blanco.Tapa.DrawnStrings)}; abierto: {Plugin.Leyendo == blanco}");

Console.WriteLine("\n== Lectura ==");
// Pliegos is max(1, (pages + 1) / 2); for example, 5 pages give 3 spreads, numbered 0 to 2.
int pliegos = Plugin.Pliegos(blanco.Datos);
// Runs once more than there are spreads, so the last scroll tries to go past the end; the next
// print shows where amount stayed.
for (int i = 0; i <= pliegos; i++)
{
    // OnGUI rounds amount to n and draws pages 2n and 2n+1 into PagIzq and PagDer.
    Console.WriteLine($"Pliego {blanco.amount} de {pliegos}: [{Pagina(Plugin.PagIzq)}] [{Pagina(Plugin.PagDer)}]");
    mano.Scroll(-1f);
    Pasos(0.2f);
}
Console.WriteLine($"Tras la última vuelta sigue en el pliego {blanco.amount}");
Input.SetKey(KeyCode.LeftShift, true);
mano.Scroll(1f);
Input.SetKey(KeyCode.LeftShift, false);
Console.WriteLine("Mayúsculas + rueda: distancia de lectura " + Plugin.DistLectura.Value);
mano.DropItem();
Console.WriteLine("Al soltarlo, abierto: " + (Plugin.Leyendo != null));
mano.PickUpItem(blanco);
mano.AltActivate();
mano.StoreItem();
Console.WriteLine("Abierto y guardado en el inventario, abierto: " + (Plugin.Leyendo != null));

// Index 0 is the blank book, which has no Archivo, so a hit is always above 0, and -1 skips the
// section.
int epub = Plugin.Libros.FindIndex(d => d.Archivo != null && d.Archivo.EndsWith(".epub"));
if (epub > 0)
{
    LibroItem libro = Objeto<LibroItem>("epub", 102, new Vector3(6f, 1f, 0f));
    // Set before any frame runs, like a prefab's libro, which picks an entry of Plugin.Libros.
    libro.libro = epub;
    Pasos(0.1f);
    Console.WriteLine($"Epub: «{libro.Datos.Nombre}» de {libro.Datos.Autor ?? "autor desconocido"}");
    mano.PickUpItem(libro);
    mano.AltActivate();
    Pasos(0f);
    bool visto = false;
    // Stops at the first page that drew a texture, or a string found after "## " in the text: an
    // illustration or a heading page.
    for (int i = 0; i < Plugin.Pliegos(libro.Datos) && !visto; i++)
    {
        foreach (RenderTexture p in new[] { Plugin.PagIzq, Plugin.PagDer })
            if (!visto && (p.DrawnTextures.Count > 0 || p.DrawnStrings.Any(s => libro.Datos.Texto.Contains("## " + s))))
            {
                Console.WriteLine($"Pliego {libro.amount}, título o ilustración: [{Pagina(p)}]");
                visto = true;
            }
        mano.Scroll(-1f);
        Pasos(0.2f);
    }
    mano.DropItem();
    UnityEngine.Object.Destroy(libro.gameObject);
}

Console.WriteLine("\n== Se arranca otra vez sobre la misma carpeta ==");
// A new Plugin clears Libros and reads the same folder again, so book 101 can find the choice
// stored for its id in elegidos.txt.
mano = Arrancar();
blanco = Objeto<LibroItem>("libro", 101, new Vector3(5f, 1f, 0f));
Pasos(0.1f);
Console.WriteLine($"Mismo id: {blanco.name}, sin lista: {GUI.Buttons.Count == 0}");

Console.WriteLine("\n== Estantería ==");
EstanteriaItem estante = Objeto<EstanteriaItem>("estanteria", 201, new Vector3(0f, 0f, 2f));
estante.alturas = new[] { 0f, 0.4f, 0.8f };
estante.ancho = 0.6f;
estante.frente = 0.1f;
estante.gameObject.AddComponent<cakeslice.Outline>();
LibroItem otro = Objeto<LibroItem>("otro", 103, new Vector3(1f, 0f, 0f));
// 1 is the first file book, since 0 is the blank one.
otro.libro = 1;
Camera.main.transform.position = new Vector3(0f, 0.54f, 0f);   // apunta a la balda 1
foreach (LibroItem l in new[] { blanco, otro })
{
    mano.PickUpItem(l);
    // ClickOn drops the book and returns true only when both AllowOnItemClick and OnItemClick
    // accept.
    Console.WriteLine($"Clic de {l.name} en la estantería: {mano.ClickOn(estante)}");
}
Pasos(0.5f);
foreach (LibroItem l in new[] { blanco, otro })
    Console.WriteLine($"{l.name}: en la estantería {EstanteriaItem.De(l) == estante}, sujeto {l.itemRigidbodyC.attached}, " +
        "en la tabla " + estante.itemRigidbodyC.transform.InverseTransformPoint(l.itemRigidbodyC.transform.position));
mano.PickUpItem(otro);
Pasos(0.5f);
Console.WriteLine($"Cogido de nuevo, {otro.name} sigue en la fila: {EstanteriaItem.De(otro) != null}");
mano.DropItem();
mano.PickUpItem(estante);
Pasos(0f);
Console.WriteLine($"Con la estantería en la mano, {blanco.name} sigue puesto: {EstanteriaItem.De(blanco) != null}, sujeto {blanco.itemRigidbodyC.attached}");
mano.DropItem();
// This shelf and book are never clicked: the book starts 0.15 up and 0.2 in front of the shelf's
// body to see whether frames alone take it.
EstanteriaItem estante2 = Objeto<EstanteriaItem>("estanteria2", 202, new Vector3(10f, 0f, 2f));
estante2.alturas = new[] { 0f };
estante2.ancho = 0.6f;
estante2.frente = 0.1f;
LibroItem suelto = Objeto<LibroItem>("suelto", 104, new Vector3(10f, 0.15f, 2.2f));
suelto.libro = 1;
Pasos(1f);
Console.WriteLine($"Libro apoyado en una balda al empezar: lo recoge {EstanteriaItem.De(suelto) == estante2}, sujeto {suelto.itemRigidbodyC.attached}");

Console.WriteLine("\n== Caballete ==");
// Uses only PNGs named by a positive integer; for example, files 5.png and 12.png give a listed id
// as conArchivo and 13 as sinArchivo.
int[] ids = Directory.Exists(Plugin.CarpetaCuadros())
    ? Directory.GetFiles(Plugin.CarpetaCuadros(), "*.png").Select(a => int.TryParse(Path.GetFileNameWithoutExtension(a), out int n) ? n : 0).Where(n => n > 0).ToArray()
    : new int[0];
// With no PNG, conArchivo is 0 and sinArchivo is 401, a number that has no file.
int conArchivo = ids.Length > 0 ? ids[0] : 0, sinArchivo = ids.DefaultIfEmpty(400).Max() + 1;
CaballeteItem caballete = Objeto<CaballeteItem>("caballete", 301, new Vector3(-3f, 0f, 0f));
Rigidbody cuerpo = caballete.itemRigidbodyC.GetComponent<Rigidbody>();
mano.PickUpItem(caballete);
cuerpo.rotation = Quaternion.Euler(25f, 40f, 0f);
Pasos(0f);
Console.WriteLine("Inclinado en la mano, arriba: " + caballete.itemRigidbodyC.transform.up);
mano.DropItem();
Pasos(0f);
Console.WriteLine($"Soltado, arriba: {caballete.itemRigidbodyC.transform.up}, restricciones {cuerpo.constraints}");
LienzoItem lienzo = Objeto<LienzoItem>("lienzo", conArchivo, new Vector3(-5f, 0f, 0f));
mano.PickUpItem(lienzo);
Console.WriteLine("Clic del lienzo en el caballete: " + mano.ClickOn(caballete));
Pasos(0.5f);
Console.WriteLine($"Lienzo en {lienzo.itemRigidbodyC.transform.position}, sitio {caballete.itemRigidbodyC.transform.TransformPoint(Plugin.LienzoPos.Value)}");
mano.PickUpItem(lienzo);
Pasos(0.5f);
Console.WriteLine($"Cogido, el caballete lo suelta: {caballete.lienzo == null}, sujeto {lienzo.itemRigidbodyC.attached}");
mano.DropItem();
CaballeteItem caballete2 = Objeto<CaballeteItem>("caballete2", 302, new Vector3(-8f, 0f, 0f));
// The easel is unturned, so its position plus LienzoPos (default 0, 1.1, 0.06) is the canvas spot
// in world space.
LienzoItem encima = Objeto<LienzoItem>("lienzo2", sinArchivo, new Vector3(-8f, 0f, 0f) + Plugin.LienzoPos.Value);
Pasos(0.5f);
Console.WriteLine("Lienzo encima de otro caballete al empezar: lo toma " + (caballete2.lienzo == encima));

Console.WriteLine("\n== Lienzo ==");
if (conArchivo != 0)
{
    Texture2D original = new Texture2D(2, 2);
    original.LoadImage(File.ReadAllBytes(Path.Combine(Plugin.CarpetaCuadros(), conArchivo + ".png")));
    Console.WriteLine($"{conArchivo}.png ({original.width}×{original.height}) cargado en {lienzo.tex.width}×{lienzo.tex.height}");
}
Console.WriteLine($"Lienzo {sinArchivo} sin archivo, Preparar: {encima.Preparar()}, píxel 0 {encima.px[0]} = base {Plugin.Base(0)}");
// Paints a 20×20 red square at x 500 to 519 and y 300 to 319. px is row-major with a width of
// 1024, so pixel (510, 310) is index 317950, the one read back.
for (int y = 300; y < 320; y++)
    for (int x = 500; x < 520; x++) encima.px[y * 1024 + x] = new Color32(200, 30, 30, 255);
// SetPixels32 and Apply move px into tex before Guardar, which is followed by reading the file
// back.
encima.tex.SetPixels32(encima.px);
encima.tex.Apply(false);
encima.Guardar();
Texture2D leida = new Texture2D(2, 2);
leida.LoadImage(File.ReadAllBytes(Path.Combine(Plugin.CarpetaCuadros(), sinArchivo + ".png")));
Console.WriteLine($"Pincelada guardada y leída del PNG: {leida.GetPixels32()[310 * 1024 + 510]}");
Transform malla = encima.transform;
// Starts 1 unit behind the quad Objeto built (x ±0.5, y ±0.375) and looks along local forward.
// With that mesh's UVs, local (0.2, 0.1) lies at UV (0.7, 0.633).
Ray rayo = new Ray(malla.TransformPoint(new Vector3(0.2f, 0.1f, -1f)), malla.TransformDirection(Vector3.forward));
bool toca = encima.RayoAUV(rayo, out Vector2 uv, out Vector3 punto);
Console.WriteLine($"Rayo al lienzo: {toca}, UV {uv}, punto {punto}");
encima.GuardarFoto(leida);
Console.WriteLine($"Foto guardada: {encima.TieneFoto()}, cargada {encima.CargarFoto().width}×{encima.CargarFoto().height}");
Console.WriteLine("\nArchivos escritos en " + carpeta);
return 0;

// The first drawn texture's size, otherwise up to three drawn strings, with an ellipsis when more
// were drawn.
string Pagina(RenderTexture p) =>
    p.DrawnTextures.Count > 0 ? $"imagen {p.DrawnTextures[0].width}×{p.DrawnTextures[0].height}" : string.Join(" / ", p.DrawnStrings.Take(3)) + (p.DrawnStrings.Count > 3 ? " …" : "");
