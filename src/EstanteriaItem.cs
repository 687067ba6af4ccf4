/*
 * Shelf item that lines up book items along its boards and pins them in place. A book joins a
 * board when the player clicks the shelf while holding it (on the aimed board), or during the
 * first six seconds of updates when it is found resting on a board. Every ExtraLateUpdate places
 * the listed books left to right, marks them attached through reflection, and drops books that
 * were destroyed or picked up. The static list of enabled shelves lets De find which shelf lists a
 * book, and the rest-scan skips books already on any shelf. All positions are in the local space
 * of the shelf's rigidbody transform.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BibliotecaMod
{
    // libros en fila, uno al lado de otro, por baldas; se sujetan
    // marcándolos como enganchados
    public class EstanteriaItem : ShipItem
    {
        /// <summary>
        /// Its length sets the number of boards; ancho is the width each board can fill.
        /// </summary>
        public float[] alturas;
        public float ancho;
        public float frente;     // z de la cara de delante de la tabla
        // altura de cada balda (la del hueco) y su ancho en metros. Frente es el z
        // de la cara de delante de la tabla, donde se ponen los libros.
        private List<ShipItem>[] baldas;      // un montón por balda
        /// <summary>
        /// Time of the next rest-scan, spacing scans 0.1 s apart.
        /// </summary>
        private float proxima;
        /// <summary>
        /// Time each book was placed, used to give a still-held book 0.4 s before it is dropped
        /// from its board.
        /// </summary>
        private readonly Dictionary<ShipItem, float> desde = new Dictionary<ShipItem, float>();
        /// <summary>
        /// Negative until the rest-scan clock starts.
        /// </summary>
        private float empezo = -1f;
        public static readonly List<EstanteriaItem> todas = new List<EstanteriaItem>();
        /// <summary>
        /// Turns each book a quarter turn about the vertical axis relative to the shelf.
        /// </summary>
        private static readonly Quaternion Giro = Quaternion.Euler(0f, -90f, 0f);
        /// <summary>
        /// Field lookup done once, from the first book's rigidbody type, and shared by every shelf.
        /// </summary>
        private static FieldInfo campoAtt;
        /// <summary>
        /// Gap in metres left after each book.
        /// </summary>
        private const float Hueco = 0.003f;

        /// <summary>
        /// Keeps the static list matching the enabled shelves, with no duplicates.
        /// </summary>
        void OnEnable () { if (todas.Contains(this) == false) todas.Add(this); }
        void OnDisable () { todas.Remove(this); }

        List<ShipItem>[] Baldas ()
        {
            if (baldas == null)
            {
                // Sized from alturas on first call; later changes to its length are not reflected.
                baldas = new List<ShipItem>[alturas.Length];
                for (int i = 0; i < baldas.Length; i++) baldas[i] = new List<ShipItem>();
            }
            return baldas;
        }

        static float Grosor (ShipItem s)
        {
            LibroItem l = s as LibroItem;
            // Anything that is not a book with data counts as 0.03 m thick.
            return l != null && l.Datos != null ? l.Datos.Grosor : 0.03f;
        }

        float Ocupado (int b)
        {
            float a = 0f;
            // Each book counts its thickness plus the gap: two 0.03 m books occupy 0.066 m.
            foreach (ShipItem s in Baldas()[b]) a += Grosor(s) + Hueco;
            return a;
        }

        bool Cabe (int b, ShipItem s)
        {
            // The new book's own gap is not counted: with ancho 0.5 and 0.462 occupied, a 0.03 m
            // book gives 0.492 and fits.
            return Ocupado(b) + Grosor(s) <= ancho;
        }

        // si el libro ya está en alguna balda de esta estantería
        bool Tiene (ShipItem s)
        {
            foreach (List<ShipItem> b in Baldas())
                if (b.Contains(s)) return true;
            return false;
        }

        // La estantería en cuya lista está el libro, o null si está suelto.
        public static EstanteriaItem De (ShipItem libro)
        {
            if (libro == null) return null;
            foreach (EstanteriaItem e in todas)
                if (e != null && e.Tiene(libro)) return e;
            return null;
        }

        /// <summary>
        /// Returns -1 when no board has room for the book.
        /// </summary>
        int BaldaApuntada (ShipItem s)
        {
            // la balda a la que apunta la cámara, no la más cercana;
            // el punto se mide en las coordenadas de la tabla
            Transform tabla = itemRigidbodyC != null
                ? itemRigidbodyC.transform : transform;

            // With no camera, or a ray that misses the plane, the aim height stays 0.
            float yPie = 0f;
            Camera cam = Camera.main;
            if (cam != null)
            {
                // Plane through the board origin facing its forward; the hit point is taken to
                // local space and only its height is compared.
                Plane plano = new Plane(tabla.forward, tabla.position);
                Ray rayo = new Ray(cam.transform.position, cam.transform.forward);
                float d;
                if (plano.Raycast(rayo, out d))
                    yPie = tabla.InverseTransformPoint(rayo.GetPoint(d)).y;
            }

            int mejor = -1;
            float mejorDif = float.MaxValue;
            for (int b = 0; b < alturas.Length; b++)
            {
                if (Cabe(b, s) == false) continue;                 // en esta balda ya no cabe
                // Same 0.14 offset as Sitio. Example: alturas {0, 0.4} and aim height 0.45 give
                // differences 0.31 and 0.09, so board 1 wins; ties keep the lower board.
                float pie = alturas[b] + 0.14f;
                float dif = Mathf.Abs(yPie - pie);          // donde estaba apuntando
                if (dif < mejorDif) { mejorDif = dif; mejor = b; }
            }
            return mejor;
        }

        // Los contornos usan una caja invisible con la medida de la malla de la tabla.
        bool contornoHecho;

        void ContornoSencillo ()
        {
            // Until Outline components exist the method retries every frame; once they do, it runs
            // only once, even if the mesh is missing.
            if (contornoHecho) return;
            cakeslice.Outline[] cs = GetComponents<cakeslice.Outline>();
            if (cs.Length == 0) return;
            contornoHecho = true;

            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return;
            Bounds b = mf.sharedMesh.bounds;

            GameObject caja = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed so the box takes no part in physics.
            UnityEngine.Object.Destroy(caja.GetComponent<Collider>());
            caja.name = "contorno";
            caja.transform.SetParent(transform, false);
            // por debajo de la tabla
            caja.transform.localPosition = new Vector3(b.center.x, -0.011f, b.center.z);
            caja.transform.localScale = new Vector3(b.size.x, 0.022f, b.size.z);

            MeshRenderer r = caja.GetComponent<MeshRenderer>();
            // The box is never drawn; the outlines only borrow its renderer and mesh as their
            // shape.
            r.enabled = false;
            foreach (cakeslice.Outline c in cs)
            {
                c.meshRenderer = r;
                c.meshFilter = caja.GetComponent<MeshFilter>();
            }
        }

        public bool Admite (ShipItem s)
        {
            // The shelf must be sold, and a book already on this shelf is refused.
            return s is LibroItem && sold && held == null && !Tiene(s);   // con la estantería en las manos no se colocan libros
        }

        public override bool OnItemClick (PickupableItem heldItem)
        {
            ShipItem s = heldItem as ShipItem;
            // Anything not accepted falls back to the base click behaviour.
            if (s == null || Admite(s) == false) return base.OnItemClick(heldItem);
            int b = BaldaApuntada(s);
            if (b < 0) return base.OnItemClick(heldItem);       // no hay balda con sitio
            // Appended at the end, so the next update places it rightmost on that board.
            Baldas()[b].Add(s);
            desde[s] = Time.time;       // recién dejado: se da un margen mientras el jugador lo suelta
            return true;
        }

        static void Sujetar (ShipItem s, bool si)
        {
            // Sets the rigidbody's "attached" field by reflection; if no such field exists, only
            // the velocity reset applies.
            if (s == null || s.itemRigidbodyC == null) return;
            if (campoAtt == null)
                campoAtt = s.itemRigidbodyC.GetType()
                    .GetField("attached", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (campoAtt != null) campoAtt.SetValue(s.itemRigidbodyC, si);

            Rigidbody rb = s.itemRigidbodyC.GetComponent<Rigidbody>();
            // Velocities are cleared only when attaching, so a released book keeps none of the
            // pinning.
            if (rb != null && si) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        }

        Vector3 Sitio (int b, float x, ShipItem s)
        {
            // Books sit 0.107 m in front of the board's front face.
            float ceja = frente + 0.012f + 0.095f;
            // Example: ancho 0.6, offset 0.033 and a 0.03 m book give x = -0.3 + 0.033 + 0.015 =
            // -0.252; y is the board height plus 0.142.
            return new Vector3(-ancho / 2f + x + Grosor(s) / 2f,
                               alturas[b] + 0.14f + 0.002f, ceja);
        }

        public override void ExtraLateUpdate ()
        {
            base.ExtraLateUpdate();
            ContornoSencillo();

            // Nothing is placed or scanned until the shelf is sold and has its rigidbody and board
            // heights.
            if (sold == false || itemRigidbodyC == null || alturas == null) return;
            if (empezo < 0f) empezo = Time.time;     // arranca el reloj del escaneo

            Transform t = itemRigidbodyC.transform;    // las alturas son en esta tabla

            List<ShipItem>[] baldas = Baldas();
            if (held != null)       // con la estantería en las manos, suelta todos los libros
            {
                foreach (var lista in baldas) { foreach (ShipItem s in lista) Sujetar(s, false); lista.Clear(); }
                return;
            }

            for (int b = 0; b < baldas.Length; b++)
            {
                // Running offset along the board, passed to Sitio as x.
                float x = 0f;
                for (int i = 0; i < baldas[b].Count; i++)
                {
                    ShipItem s = baldas[b][i];
                    float dejado;     // cuándo se dejó este libro
                    // A book with no recorded time reads 0.
                    desde.TryGetValue(s, out dejado);
                    // A destroyed book, or one held more than 0.4 s after being placed, leaves the
                    // list and is unpinned.
                    if (s == null || (s.held != null && Time.time - dejado > 0.4f))
                    {
                        if (s != null) { Sujetar(s, false); desde.Remove(s); }
                        baldas[b].RemoveAt(i);    // ya no existe o lo han cogido
                        i--; continue;
                    }
                    // A book still held inside the grace time keeps its space but is not moved.
                    if (s.held != null) { x += Grosor(s) + Hueco; continue; }
                    Sujetar(s, true);
                    // Position and rotation are written directly every frame, overriding physics.
                    s.itemRigidbodyC.transform.position = t.TransformPoint(Sitio(b, x, s));
                    s.itemRigidbodyC.transform.rotation = t.rotation * Giro;
                    x += Grosor(s) + Hueco;
                }
            }

            // los primeros segundos, recoge los libros sueltos que descansan en una balda
            if (Time.time - empezo < 6f && Time.time >= proxima)
            {
                proxima = Time.time + 0.1f;
                List<KeyValuePair<float, ShipItem>>[] cerca = new List<KeyValuePair<float, ShipItem>>[baldas.Length];
                // Finds every book in the scene; loose, sold, unheld books are tested against this
                // shelf's volume.
                foreach (LibroItem l in UnityEngine.Object.FindObjectsOfType<LibroItem>())
                {
                    if (l == null || l.sold == false || l.held != null || l.itemRigidbodyC == null) continue;
                    if (EstanteriaItem.De(l) != null) continue;                 // ya está colocado en esta o en otra estantería
                    Vector3 p = t.InverseTransformPoint(l.itemRigidbodyC.transform.position);
                    if (Mathf.Abs(p.x) > ancho / 2f + 0.02f) continue;
                    // Accepted if within 0.02 m beyond either end of the board and between 0.05 m
                    // behind and 0.27 m in front of the front face.
                    if (p.z < frente - 0.05f || p.z > frente + 0.19f + 0.08f) continue;
                    for (int b = 0; b < baldas.Length; b++)
                    {
                        float pie = alturas[b] + 0.14f;
                        // The book goes to the first board whose resting height is within 0.08 m;
                        // break keeps it from matching two boards.
                        if (Mathf.Abs(p.y - pie) > 0.08f) continue;
                        if (cerca[b] == null) cerca[b] = new List<KeyValuePair<float, ShipItem>>();
                        cerca[b].Add(new KeyValuePair<float, ShipItem>(p.x, l));
                        break;
                    }
                }
                for (int b = 0; b < baldas.Length; b++)
                {
                    if (cerca[b] == null) continue;
                    // Sorting by x keeps the books' left-to-right order when appended; one that
                    // does not fit is skipped and a thinner later one can still go in.
                    cerca[b].Sort((a, c) => a.Key.CompareTo(c.Key));
                    foreach (KeyValuePair<float, ShipItem> par in cerca[b])
                    {
                        if (Cabe(b, par.Value) == false) continue;
                        baldas[b].Add(par.Value);
                        desde[par.Value] = Time.time;
                    }
                }
            }
        }
    }
}
