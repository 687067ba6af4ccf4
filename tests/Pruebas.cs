// Una prueba por trabajo, por el código del plugin tal como lo junta el juego, y luego las reglas
// en que se apoyan. Cada prueba escribe lo que lee en una carpeta de plugins propia.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using BepInEx;
using BibliotecaMod;
using UnityEngine;
using Xunit;
using static Escena;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets its own temporary plugins folder with Libros and Cuadros inside, and
/// Paths.PluginPath points at it; parallel runs are turned off because the scene, Time, GUI.Buttons
/// and Paths.PluginPath are static and shared by every test.
/// </summary>
public class Pruebas : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a new GUID and never reads
    /// another test's files.
    /// </summary>
    private readonly string plugins = Path.Combine(Path.GetTempPath(), "biblioteca-prueba-" + Guid.NewGuid().ToString("N"));
    private string Carpeta => Path.Combine(plugins, "BibliotecaMod");
    /// <summary>
    /// Set again by every Arrancar call; tests pick up, click, scroll and drop through it.
    /// </summary>
    private GoPointer mano;

    public Pruebas()
    {
        Directory.CreateDirectory(Path.Combine(Carpeta, "Libros"));
        Directory.CreateDirectory(Path.Combine(Carpeta, "Cuadros"));
        Paths.PluginPath = plugins;
    }

    public void Dispose()
    {
        // Reset runs before the folder is deleted, so whatever the objects do on OnDisable happens
        // while the files still exist, and the next test starts from an empty scene at time 0.
        FrameDriver.Reset();
        Directory.Delete(plugins, true);
    }

    private void Arrancar() { mano = Escena.Arrancar(); }

    private string Libro(string nombre, string texto)
    {
        string ruta = Path.Combine(Carpeta, "Libros", nombre);
        File.WriteAllText(ruta, texto, Encoding.UTF8);
        return ruta;
    }

    // Un epub pequeño: el mimetype sin comprimir, lo demás con deflate.
    private string LibroEpub()
    {
        string ruta = Path.Combine(Carpeta, "Libros", "viaje.epub");
        using (ZipArchive z = ZipFile.Open(ruta, ZipArchiveMode.Create))
        {
            void Entrada(string nombre, byte[] datos, CompressionLevel nivel)
            {
                using (Stream s = z.CreateEntry(nombre, nivel).Open()) s.Write(datos, 0, datos.Length);
            }
            void Texto(string nombre, string texto) => Entrada(nombre, Encoding.UTF8.GetBytes(texto), CompressionLevel.Optimal);
            // Written first and stored without compression, as the EPUB format asks of the
            // mimetype entry.
            Entrada("mimetype", Encoding.ASCII.GetBytes("application/epub+zip"), CompressionLevel.NoCompression);
            Texto("META-INF/container.xml", "<container><rootfiles><rootfile full-path=\"OEBPS/content.opf\"/></rootfiles></container>");
            // The title carries an <i> tag and the author an &amp; entity, so the conversion test
            // can check that tags are dropped and entities decoded into "El viaje" and "Ana &
            // Luis".
            Texto("OEBPS/content.opf", "<package><metadata><dc:title>El <i>viaje</i></dc:title><dc:creator>Ana &amp; Luis</dc:creator></metadata>" +
                "<manifest><item id=\"c1\" href=\"Text/c1.xhtml\"/><item id=\"c2\" href=\"Text/c2.xhtml\"/></manifest>" +
                "<spine><itemref idref=\"c1\"/><itemref idref=\"c2\"/></spine></package>");
            // Text before the START marker and after the END marker is licence text that must not
            // reach the book, and the line break inside "Salimos\n del puerto." must fold to one
            // space.
            Texto("OEBPS/Text/c1.xhtml", "<html><head><title>x</title></head><body><p>Licencia</p><p>*** START OF THE BOOK ***</p>" +
                "<h1>Capítulo I</h1><p>Salimos\n del puerto.</p><p><img src=\"../Images/mapa.png\"/></p></body></html>");
            Texto("OEBPS/Text/c2.xhtml", "<html><body><h2>Capítulo II</h2><p>Llegamos.</p><p>*** END OF THE BOOK ***</p><p>Más licencia</p></body></html>");
            // A blank 4×3 PNG; the reading test checks that the right page shows a texture 4
            // pixels wide.
            Entrada("OEBPS/Images/mapa.png", new Texture2D(4, 3).EncodeToPNG(), CompressionLevel.NoCompression);
        }
        return ruta;
    }

    /// <summary>
    /// A blank book with number 101 gets its file from the picker, then a second scene builds a new
    /// book with the same number, which must come back already chosen, with no picker.
    /// </summary>
    [Fact]
    public void LibroEnBlanco_EligeArchivoLoGuardaYLoRecupera()
    {
        Libro("cuento.txt", "Érase una vez.");
        Arrancar();
        LibroItem libro = Objeto<LibroItem>("libro", 101, Vector3.zero);
        Pasos(0.1f);
        mano.PickUpItem(libro);
        mano.AltActivate();
        Pasos(0f);
        // The picker lists each file by name with Cerrar last; GUI.Buttons holds only the last
        // OnGUI pass, because Step clears it first.
        Assert.Equal(new[] { "cuento.txt", "Cerrar" }, GUI.Buttons);
        GUI.Press("cuento.txt");
        Pasos(0f);
        // The book takes the file name without its extension.
        Assert.Equal("cuento", libro.name);
        Assert.Same(libro, Plugin.Leyendo);
        Assert.Equal(new[] { "cuento" }, libro.Tapa.DrawnStrings);
        Assert.Same(libro.Tapa, libro.GetComponent<MeshRenderer>().sharedMaterials[0].mainTexture);

        Arrancar();
        LibroItem otraVez = Objeto<LibroItem>("libro", 101, Vector3.zero);
        Pasos(0.1f);
        Assert.Equal("cuento", otraVez.name);
        Assert.False(otraVez.SinElegir);
        // Empty because no picker was drawn in the last OnGUI pass.
        Assert.Empty(GUI.Buttons);
    }

    [Fact]
    public void Lectura_PasaPaginasHastaElUltimoPliegoYSeCierraAlSoltar()
    {
        LibroEpub();
        Arrancar();
        LibroItem libro = Objeto<LibroItem>("libro", 5, Vector3.zero);
        libro.libro = 1;
        mano.PickUpItem(libro);
        mano.AltActivate();
        Pasos(0f);
        Assert.Equal(2, Plugin.Pliegos(libro.Datos));
        Assert.Equal(new[] { "Capítulo I", "Salimos del puerto." }, Plugin.PagIzq.DrawnStrings);
        Assert.Equal(4, Plugin.PagDer.DrawnTextures[0].width);
        Assert.Same(Plugin.PagIzq, libro.GetComponent<MeshRenderer>().sharedMaterials[1].mainTexture);

        // Two scrolls down, each followed by a 0.2 s step, end at amount 1, the second spread,
        // with chapter II on the left page and nothing on the right.
        for (int i = 0; i < 2; i++) { mano.Scroll(-1f); Pasos(0.2f); }
        Assert.Equal(1f, libro.amount);
        Assert.Equal(new[] { "Capítulo II", "Llegamos." }, Plugin.PagIzq.DrawnStrings);
        Assert.Empty(Plugin.PagDer.DrawnStrings);

        // Dropping the book must stop the reading and turn its collider back on.
        mano.DropItem();
        Assert.Null(Plugin.Leyendo);
        Assert.True(libro.GetComponent<Collider>().enabled);
    }

    [Fact]
    public void Estanteria_ColocaEnLaBaldaApuntadaYSueltaLosLibros()
    {
        Arrancar();
        EstanteriaItem estante = Objeto<EstanteriaItem>("estante", 201, new Vector3(0f, 0f, 2f));
        // Two shelves, at heights 0 and 0.4, set before the first step so the shelf is built from
        // them.
        estante.alturas = new[] { 0f, 0.4f };
        estante.ancho = 0.6f;
        estante.frente = 0.1f;
        LibroItem a = Objeto<LibroItem>("a", 1, new Vector3(3f, 0f, 0f)), b = Objeto<LibroItem>("b", 2, new Vector3(4f, 0f, 0f));
        Pasos(6.1f);   // pasado el escaneo del principio
        Camera.main.transform.position = new Vector3(0f, 0.5f, 0f);
        foreach (LibroItem l in new[] { a, b })
        {
            mano.PickUpItem(l);
            Assert.True(mano.ClickOn(estante));
        }
        Pasos(0.1f);
        Transform tabla = estante.itemRigidbodyC.transform;
        // Expected positions in the board's local space: both books share height 0.542 and depth
        // 0.207, and b sits 0.033 further along x than a, so it takes the next slot on the same
        // shelf.
        Assert.True(Vector3.Distance(new Vector3(-0.285f, 0.542f, 0.207f), tabla.InverseTransformPoint(a.itemRigidbodyC.transform.position)) < 1e-4f);
        Assert.True(Vector3.Distance(new Vector3(-0.252f, 0.542f, 0.207f), tabla.InverseTransformPoint(b.itemRigidbodyC.transform.position)) < 1e-4f);
        Assert.True(a.itemRigidbodyC.attached);

        // Picking b up off the shelf frees it after half a second of steps; picking up the shelf
        // itself then frees every book still on it.
        mano.PickUpItem(b);
        Pasos(0.5f);
        Assert.Null(EstanteriaItem.De(b));
        Assert.False(b.itemRigidbodyC.attached);

        mano.DropItem();
        mano.PickUpItem(estante);
        Pasos(0f);
        Assert.Null(EstanteriaItem.De(a));
        Assert.False(a.itemRigidbodyC.attached);
    }

    [Fact]
    public void Caballete_SujetaElLienzoEnSuSitioYLoSueltaAlCogerlo()
    {
        Arrancar();
        CaballeteItem caballete = Objeto<CaballeteItem>("caballete", 301, new Vector3(-3f, 0f, 0f));
        // The easel is turned 30° about y, so the check below only passes if LienzoPos is applied
        // in the easel's local space and not as a world offset.
        caballete.itemRigidbodyC.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
        LienzoItem lienzo = Objeto<LienzoItem>("lienzo", 401, new Vector3(5f, 0f, 0f));
        mano.PickUpItem(lienzo);
        Assert.True(mano.ClickOn(caballete));
        Pasos(0.1f);
        Transform yo = caballete.itemRigidbodyC.transform;
        // LienzoPos carried through the easel's transform must land on the canvas within 1e-4.
        Assert.True(Vector3.Distance(yo.TransformPoint(Plugin.LienzoPos.Value), lienzo.itemRigidbodyC.transform.position) < 1e-4f);
        Assert.True(lienzo.itemRigidbodyC.attached);

        mano.PickUpItem(lienzo);
        Pasos(0.5f);
        Assert.Null(caballete.lienzo);
        Assert.False(lienzo.itemRigidbodyC.attached);
    }

    [Fact]
    public void Epub_ConvierteTituloAutorYTextoEntreStartYEnd()
    {
        string texto = Epub.Convertir(LibroEpub(), out string titulo, out string autor);
        Assert.Equal("El viaje", titulo);
        Assert.Equal("Ana & Luis", autor);
        // Headings become "## " lines, paragraphs end with a blank line, the image becomes "[img:
        // path]" with ../Images/mapa.png resolved from OEBPS/Text to OEBPS/Images/mapa.png, and
        // the licence text outside START and END is gone.
        Assert.Equal("\n## Capítulo I\n\nSalimos del puerto.\n\n[img: OEBPS/Images/mapa.png]\n\n\n\n## Capítulo II\n\nLlegamos.\n\n", texto);
    }

    [Fact]
    public void Lienzo_CargaUnPngDeOtroTamanoYGuardaLaPintura()
    {
        // A 512×384 image, red in its left half and blue in its right half; the canvas loads it at
        // 1024×768, so pixel 0 is red and pixel 1023, the right end of the first row, is blue.
        Texture2D pequena = new Texture2D(512, 384);
        Color32[] px = pequena.GetPixels32();
        for (int i = 0; i < px.Length; i++) px[i] = i % 512 < 256 ? new Color32(255, 0, 0, 255) : new Color32(0, 0, 255, 255);
        pequena.SetPixels32(px);
        File.WriteAllBytes(Path.Combine(Carpeta, "Cuadros", "401.png"), pequena.EncodeToPNG());
        Arrancar();
        LienzoItem lienzo = Objeto<LienzoItem>("lienzo", 401, Vector3.zero);
        Pasos(0f);
        Assert.Equal(1024 * 768, lienzo.px.Length);
        Assert.Equal(255, lienzo.px[0].r);
        Assert.Equal(255, lienzo.px[1023].b);
        Assert.Same(lienzo.tex, lienzo.GetComponent<MeshRenderer>().sharedMaterials[1].mainTexture);

        // Paint one pixel, save and read the PNG back: a width of 1024 and a green of 200 at pixel
        // 5 show that the save writes the canvas at its own size, not at the size it was loaded
        // from.
        lienzo.px[5] = new Color32(0, 200, 0, 255);
        lienzo.tex.SetPixels32(lienzo.px);
        lienzo.Guardar();
        Texture2D leida = new Texture2D(2, 2);
        Assert.True(leida.LoadImage(File.ReadAllBytes(Path.Combine(Carpeta, "Cuadros", "401.png"))));
        Assert.Equal(1024, leida.width);
        Assert.Equal(200, leida.GetPixels32()[5].g);
    }

    // ---- Las reglas ----

    [Fact]
    public void Estanteria_UnaBaldaLlenaNoAdmiteMasYElEscaneoRecogeLosApoyados()
    {
        Arrancar();
        EstanteriaItem estante = Objeto<EstanteriaItem>("estante", 201, Vector3.zero);
        estante.alturas = new[] { 0f };
        // A shelf only 0.05 wide, so that once one book is on it there is no room for another.
        estante.ancho = 0.05f;
        estante.frente = 0.1f;
        // Placed just above and in front of the shelf; the scan in the first 0.2 s step must
        // attach it without any click.
        LibroItem apoyado = Objeto<LibroItem>("apoyado", 1, new Vector3(0f, 0.15f, 0.2f));
        LibroItem otro = Objeto<LibroItem>("otro", 2, new Vector3(3f, 0f, 0f));
        Pasos(0.2f);
        Assert.Same(estante, EstanteriaItem.De(apoyado));
        Assert.True(apoyado.itemRigidbodyC.attached);

        mano.PickUpItem(otro);
        // Clicking a full shelf fails, and the book stays in the hand.
        Assert.False(mano.ClickOn(estante));
        Assert.Same(otro, mano.heldItem);
    }

    [Fact]
    public void Libro_EnBlancoSinElegirNoSeAbreYLaDistanciaQuedaEntreLimites()
    {
        Libro("a.txt", "Hola.");
        Arrancar();
        LibroItem blanco = Objeto<LibroItem>("blanco", 1, Vector3.zero);
        mano.PickUpItem(blanco);
        // A blank book with no file chosen must not open, even when it is held and opened straight
        // away.
        blanco.AbrirYa();
        Assert.Null(Plugin.Leyendo);

        LibroItem libro = Objeto<LibroItem>("libro", 2, Vector3.zero);
        libro.libro = 1;
        mano.PickUpItem(libro);
        mano.AltActivate();
        Input.SetKey(KeyCode.LeftShift, true);
        // With shift held, 20 scrolls down clamp the reading distance at 0.45 and 40 scrolls up
        // clamp it at 0.15, while the page amount stays 0, so shift with the wheel changes the
        // distance and not the page.
        for (int i = 0; i < 20; i++) mano.Scroll(-1f);
        Assert.Equal(0.45f, Plugin.DistLectura.Value, 4);
        for (int i = 0; i < 40; i++) mano.Scroll(1f);
        Input.SetKey(KeyCode.LeftShift, false);
        Assert.Equal(0.15f, Plugin.DistLectura.Value, 4);
        Assert.Equal(0f, libro.amount);
    }

    [Fact]
    public void Epub_UnArchivoQueNoEsEpubDaNullYElLibroSeLlamaComoElArchivo()
    {
        string roto = Libro("roto.epub", "esto no es un zip");
        // A file that is not a zip makes Convertir give null, yet the book is still listed under
        // its file name with empty text.
        Assert.Null(Epub.Convertir(roto, out _, out _));
        Arrancar();
        Assert.Equal("roto", Plugin.Libros[1].Nombre);
        Assert.Equal("", Plugin.Libros[1].Texto);
    }

    [Fact]
    public void Lienzo_ElRayoFueraDelCuadroNoToca()
    {
        Arrancar();
        LienzoItem lienzo = Objeto<LienzoItem>("lienzo", 401, Vector3.zero);
        Pasos(0f);
        // A ray straight along z at x 0.25 hits the picture at u 0.75, and one at x 0.7 falls
        // outside the picture and touches nothing.
        Assert.True(lienzo.RayoAUV(new Ray(new Vector3(0.25f, 0f, -1f), Vector3.forward), out Vector2 uv, out _));
        Assert.Equal(0.75f, uv.x, 4);
        Assert.False(lienzo.RayoAUV(new Ray(new Vector3(0.7f, 0f, -1f), Vector3.forward), out _, out _));
    }
}
