/*
 * Handles a readable book: its index libro picks an entry from Plugin.Libros. A blank entry can be
 * replaced by a per-book copy built from a chosen text file, whose name is stored under the save
 * id and restored on load. Opening swaps in the open mesh, turns off the collider, and marks this
 * book as Plugin.Leyendo with dirty pages; closing reverses this. Dropping the book, storing it,
 * or no longer holding it closes it. While the book is open, the wheel turns the page, which is
 * kept in amount, or with Shift changes the reading distance, and ExtraLateUpdate eases the hold
 * distance and height toward the reading or carrying values.
 */
using System;
using UnityEngine;

namespace BibliotecaMod
{
    // Un libro coge la tapa y las hojas de su carpeta en vez de las del bulto: así varias
    // carpetas conviven en el mismo juego sin pisarse las texturas.
    public class LibroItem : ShipItem
    {
        /// <summary>
        /// Index into Plugin.Libros; values out of range make Base null.
        /// </summary>
        public int libro;

        private MeshFilter filtro; // su malla, para pasarle la de abierto o cerrado
        private bool abierto;
        private Plugin.DatosLibro propio; // el suyo, de la carpeta que eligió
        private bool mirado; // ya he preguntado por el guardado

        // Su portada propia.
        public RenderTexture Tapa;
        private SaveablePrefab sp;     // para su identificador
        private Material[] mats;
        private float proximaHoja;     // para no pasar varias páginas con una sola vuelta

        // El libro de la lista que le toca por su número.
        public Plugin.DatosLibro Base
        {
            get
            {
                // For example, with 3 books, a libro of 3 or -1 gives null.
                return libro >= 0 && libro < Plugin.Libros.Count ? Plugin.Libros[libro] : null;
            }
        }

        public Plugin.DatosLibro Datos
        {
            get
            {
                Plugin.DatosLibro libroBase = Base;

                // The book's own data replaces only a blank base; a base that is not blank is used
                // as it is.
                return libroBase != null && libroBase.EnBlanco && propio != null ? propio : libroBase;
            }
        }

        public int Id
        {
            get
            {
                if (sp == null)
                    sp = GetComponent<SaveablePrefab>();

                return sp != null ? sp.instanceId : 0;
            }
        }

        public bool SinElegir
        {
            get
            {
                Plugin.DatosLibro b = Base;
                // Only a blank base with no chosen file needs a choice; a null base never needs
                // one.
                return b != null && b.EnBlanco && propio == null;
            }
        }

        public void Elegir(string archivo, bool guardar)
        {
            propio = Plugin.LibroPropio(Base, archivo);
            // The item's object takes the chosen book's name.
            name = propio.Nombre;
            // guardar is false when restoring from the save, so a reload does not write the same
            // entry again.
            if (guardar && Id != 0) Plugin.GuardarArchivo(Id, archivo);
            // Added to the cover queue only once; that queue later calls PonerTapa.
            if (!Plugin.TapasPendientes.Contains(this)) Plugin.TapasPendientes.Add(this);
        }

        public void AbrirYa()
        {
            // Opens only while the book is in hand; otherwise the choice simply stays.
            if (held != null) Abrir(true);
        }

        // La imagen suya una vez esté lista. Lo llama la lista de arriba.
        public void PonerTapa()
        {
            // mats is shared with PonerPaginas, so the renderer's materials are instanced only
            // once for both.
            if (mats == null)
            {
                MeshRenderer mr = GetComponent<MeshRenderer>();
                if (mr == null) return;
                mats = mr.materials; // instancias: no repinto el recurso
            }
            // Slot 0 receives the cover.
            if (Tapa != null && mats.Length > 0) mats[0].mainTexture = Tapa;
        }

        private void Abrir(bool si)
        {
            if (filtro == null) filtro = GetComponent<MeshFilter>();

            Plugin.DatosLibro datos = Datos;
            // Asking for the state the book is already in does nothing, so repeated closes from
            // OnDrop and ExtraLateUpdate have no effect.
            if (filtro == null || datos == null || abierto == si) return;
            // A blank book with no chosen file never opens.
            if (si && SinElegir) return;

            abierto = si;
            filtro.sharedMesh = si ? datos.Abierto : datos.Cerrado;

            // Abierto no estorba al puntero.
            Collider col = GetComponent<Collider>();
            if (col != null) col.enabled = !si;
            if (si)
            {
                // Clears the rotation offset applied while held.
                heldRotationOffset = 0f;
                Plugin.Leyendo = this;
                // Asks the plugin to redraw the two pages for this book.
                Plugin.PaginasSucias = true;
            }
            else if (Plugin.Leyendo == this) Plugin.Leyendo = null;
            if (UISoundPlayer.instance != null)
            {
                if (si) UISoundPlayer.instance.PlayOpenSound();
                else UISoundPlayer.instance.PlayCloseSound();
            }
        }

        // En la mano lo abre o lo cierra; sin archivo elegido abre la lista.
        public override void OnAltActivate()
        {
            // Unsold books keep the game's default action.
            if (!sold) { base.OnAltActivate(); return; }
            if (held == null) return;

            if (SinElegir)
            {
                Plugin.AbrirLista(this);
                return;
            }
            Abrir(!abierto);
        }

        // Pone las dos páginas que se leen en sus hojas.
        public void PonerPaginas()
        {
            if (mats == null)
            {
                MeshRenderer mr = GetComponent<MeshRenderer>();
                if (mr == null) return;
                mats = mr.materials; // instancias: no pinto el recurso original
            }
            if (mats.Length < 3) return;

            // Slots 1 and 2 are the left and right pages; with fewer than three materials nothing
            // is set.
            mats[1].mainTexture = Plugin.PagIzq;
            mats[2].mainTexture = Plugin.PagDer;
            mats[1].mainTextureScale = mats[2].mainTextureScale = Vector2.one;
            mats[1].mainTextureOffset = mats[2].mainTextureOffset = Vector2.zero;
        }

        // Leyendo, la rueda pasa página, y con mayúsculas acerca o aleja el libro
        // (entre 0,15 y 0,45).
        public override void OnScroll(float input)
        {
            if (!abierto) { base.OnScroll(input); return; }
            if (input == 0f) return;

            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                // Each notch moves the book 0.01: a positive scroll brings it closer and a
                // negative one moves it away, so 0.30 becomes 0.29 on a positive scroll.
                Plugin.DistLectura.Value = Mathf.Clamp(
                    Plugin.DistLectura.Value - Mathf.Sign(input) * 0.01f, 0.15f, 0.45f);
                return;
            }

            // Turns at most one page every 0.12 s.
            if (Time.time < proximaHoja) return;

            Plugin.DatosLibro datos = Datos;
            // With no data, pliegos is 0 and only the lower bound of 0 applies.
            int pliegos = datos != null ? Plugin.Pliegos(datos) : 0;
            // The current page lives in the inherited amount value, rounded to an int.
            int act = Mathf.RoundToInt(amount);
            int paso = input < 0f ? 1 : -1;          // abajo = página siguiente
            int nuevo = act + paso;
            // For example, with pliegos=5 and act=4, scrolling down gives 5, which is clamped back to
            // 4, so nothing changes.
            if (pliegos > 0) nuevo = Mathf.Clamp(nuevo, 0, pliegos - 1); // de la última no se va
            else nuevo = Mathf.Max(0, nuevo);
            if (nuevo == act) return;

            amount = nuevo;
            proximaHoja = Time.time + 0.12f;
            Plugin.PaginasSucias = true;
            if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayParchmentSound();
        }


        // Se deja poner en un estante que lo admita.
        public override bool AllowOnItemClick(GoPointerButton apuntado)
        {
            EstanteriaItem estante = apuntado as EstanteriaItem;
            // Lets the game accept a click onto a shelf that admits this book.
            if (estante != null && estante.Admite(this)) return true;
            return base.AllowOnItemClick(apuntado);
        }

        public override void OnDrop()
        {
            base.OnDrop();
            Abrir(false);
        }

        public override void OnEnterInventory()
        {
            base.OnEnterInventory();
            Abrir(false);
        }

        public override void ExtraLateUpdate()
        {
            base.ExtraLateUpdate();
            // Closes a book that stopped being held without going through OnDrop.
            if (abierto && held == null) Abrir(false);

            // Vuelve con su carpeta: el archivo que eligió se lee del guardado, sin volver
            // a la lista.
            if (!mirado && sold && Id != 0 && SinElegir)
            {
                mirado = true;
                string guardado = Plugin.ArchivoGuardado(Id);
                if (guardado != null) Elegir(guardado, false);
            }

            // A cover render texture that is not created is queued again so it gets redrawn.
            if (Tapa != null && !Tapa.IsCreated() && !Plugin.TapasPendientes.Contains(this))
                Plugin.TapasPendientes.Add(this);

            // Abierto va a la distancia de lectura y cerrado a la de la mano; en la mano
            // el cambio es suave.
            float alcanceLectura = abierto ? Plugin.DistLectura.Value : Plugin.LibroManoDist.Value;
            float alto = abierto ? Plugin.LeerAlto.Value : Plugin.LibroManoAlto.Value;
            // When not held, the values snap straight to their targets.
            if (held == null) { holdDistance = alcanceLectura; holdHeight = alto; }
            else
            {
                // Each frame covers 8·deltaTime of the remaining gap, about 13% at 60 fps.
                holdDistance = Mathf.Lerp(holdDistance, alcanceLectura, Time.deltaTime * 8f);
                holdHeight = Mathf.Lerp(holdHeight, alto, Time.deltaTime * 8f);
            }
        }
    }
}
