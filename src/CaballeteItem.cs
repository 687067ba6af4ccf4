using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BibliotecaMod
{
    // El caballete sujeta un lienzo encima. Todo se hace en ExtraLateUpdate,
    // que corre siempre, también cuando va en la mano.
    public class CaballeteItem : ShipItem
    {
        public LienzoItem lienzo;   // el cuadro que está puesto encima

        /// <summary>
        /// Registry of enabled stands, used to check that a found canvas is not already claimed by
        /// another stand.
        /// </summary>
        public static readonly List<CaballeteItem> Todos = new List<CaballeteItem>();

        // Libre si está comprado, sin cuadro encima y nadie lo lleva en la mano.
        public bool Libre
        {
            // Checked both here in OnItemClick and by LienzoItem.AllowOnItemClick, so a held or
            // occupied stand refuses a canvas in both places.
            get { return sold && lienzo == null && held == null; }
        }

        void OnEnable()  { if (!Todos.Contains(this)) Todos.Add(this); }
        void OnDisable() { Todos.Remove(this); }

        /// <summary>
        /// -1 means unset; it is fixed on the first sold update and limits the load-time search to
        /// six seconds from then.
        /// </summary>
        private float empezo = -1f;   // cuándo empezó a actualizarse
        /// <summary>
        /// Starts true, so the first unheld update straightens the stand once even if it was never
        /// held.
        /// </summary>
        private bool llevado = true;  // por si lo llevaban en la mano al empezar

        // Mantiene el caballete de pie cuando no lo llevan en la mano.
        private void DePie(Transform yo)
        {
            Rigidbody rb = yo.GetComponent<Rigidbody>();
            if (rb == null) return;

            if (held != null)
            {
                llevado = true;
                rb.constraints = RigidbodyConstraints.None; // que se pueda inclinar del todo en la mano
                return;
            }

            // Al soltarlo se endereza: si no, queda tumbado.
            if (llevado)
            {
                llevado = false;
                // Rotates the stand by the shortest turn that takes its up onto the parent's up
                // (or world up), keeping its heading; for example, a stand tipped 30° is turned
                // back those 30° about the axis between the two up vectors.
                Vector3 arriba = yo.parent != null ? yo.parent.up : Vector3.up;
                Quaternion derecho = Quaternion.FromToRotation(yo.up, arriba) * yo.rotation;
                // Body and transform both get the new rotation, so the physics body and the
                // visible object match at once.
                rb.rotation = derecho;
                yo.rotation = derecho;
                rb.angularVelocity = Vector3.zero;
            }

            // Suelto no puede volcar: solo gira sobre su eje vertical.
            rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        }

        // Si le ponen un lienzo y está libre, se lo queda; lo demás lo decide el juego.
        public override bool OnItemClick(PickupableItem heldItem)
        {
            LienzoItem l = heldItem as LienzoItem;
            // Anything that is not a canvas, or a stand that is not free, falls through to the
            // game's default handling.
            if (l == null || !Libre) return base.OnItemClick(heldItem);
            // Sin cuerpo no hay nada que mover.
            if (l.itemRigidbodyC == null) return base.OnItemClick(heldItem);
            lienzo = l;
            // Records when the canvas was attached, so ExtraLateUpdate ignores a held state in the
            // first 0.4 s instead of dropping it straight away.
            desde = Time.time;
            return true;
        }

        // El campo "attached" del cuerpo, buscado una sola vez.
        private static FieldInfo campoAtt;

        /// <summary>
        /// Sets a field named "attached" on the item's body component by reflection; the field is
        /// looked up once and cached. If no such field exists, that step is skipped, but attaching
        /// still zeroes the body's velocities.
        /// </summary>
        private static void Sujetar(ShipItem s, bool si)
        {
            if (s == null || s.itemRigidbodyC == null) return;
            if (campoAtt == null)
                campoAtt = s.itemRigidbodyC.GetType().GetField("attached",
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            if (campoAtt != null) campoAtt.SetValue(s.itemRigidbodyC, si);

            // Sujeto, sin velocidad que lo arrastre.
            if (si)
            {
                Rigidbody rb = s.itemRigidbodyC.GetComponent<Rigidbody>();
                if (rb != null) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
            }
        }

        private Vector3 SitioLienzo(Transform yo)
        {
            // LienzoPos is a local offset, so the slot follows the stand as it moves and turns.
            return yo.TransformPoint(Plugin.LienzoPos.Value);
        }

        private float desde;   // cuándo se puso el cuadro encima (para distinguirlo al agarrarlo)
        private float proxima; // a qué rato vuelvo a buscar un cuadro encima

        public override void ExtraLateUpdate()
        {
            base.ExtraLateUpdate();
            // Unsold stands and stands without a body do nothing.
            if (!sold || itemRigidbodyC == null) return;

            if (empezo < 0f) empezo = Time.time;

            Transform yo = itemRigidbodyC.transform;
            DePie(yo);

            // En la mano no toca: lo mueve el juego y no tiene que luchar contra eso.
            if (held != null)
            {
                // Picking up the stand lets go of its canvas.
                if (lienzo != null) { Sujetar(lienzo, false); lienzo = null; }
                return;
            }

            if (lienzo != null)
            {
                // Lo agarran y lo sueltan como a un objeto normal.
                if (lienzo.held != null && Time.time - desde > 0.4f)
                {
                    Sujetar(lienzo, false);
                    lienzo = null;
                    return;
                }

                // En la mano lo lleva el juego y se puede mover y girar como los demás:
                // seguirlo aquí pelearía con él y lo clavaría al caballete.
                if (lienzo.held != null || lienzo.itemRigidbodyC == null) return;

                // Runs every frame: the canvas is snapped to the slot rather than parented, so any
                // drift from physics is cancelled on each update.
                Sujetar(lienzo, true);
                Transform L = lienzo.itemRigidbodyC.transform;
                L.position = SitioLienzo(yo);
                // LienzoGiro holds Euler angles applied on top of the stand's own rotation.
                L.rotation = yo.rotation * Quaternion.Euler(Plugin.LienzoGiro.Value);
                return;
            }

            // Solo en los primeros segundos busca un cuadro que ya esté en su sitio (al cargar partida).
            if (Time.time - empezo >= 6f || Time.time < proxima) return;
            proxima = Time.time + 0.1f;

            Vector3 puesto = SitioLienzo(yo);
            foreach (LienzoItem cuadro in LienzoItem.Todos)
            {
                if (cuadro == null || !cuadro.sold || cuadro.held != null || cuadro.itemRigidbodyC == null) continue;
                // Only a canvas within 0.3 units of the slot counts as resting on this stand.
                if (Vector3.Distance(cuadro.itemRigidbodyC.transform.position, puesto) > 0.3f) continue;

                // Y si está puesto encima de otro caballete, no.
                bool otro = false;
                foreach (CaballeteItem c in Todos)
                    if (c != this && c.lienzo == cuadro) otro = true;
                if (otro) continue;

                // The first match is taken and the rest of the list is not checked.
                lienzo = cuadro;
                desde = Time.time;
                return;
            }
        }
    }
}
