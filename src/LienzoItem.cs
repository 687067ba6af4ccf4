/*
 * Manages a paintable canvas: a 1024×768 RGBA painting kept both as a Texture2D and as a Color32
 * array, saved as one PNG per canvas named by its save instance id, plus an optional separate
 * photo PNG. On the first sold update with a nonzero id, ExtraLateUpdate calls Preparar only if a
 * painting file exists. Preparar loads that file or builds the base image, then assigns the
 * texture to the material whose name starts with "pintura". PrepararMapa reads that submesh once
 * and derives a linear map from UV to local position out of three corner vertices. RayoAUV uses
 * the submesh triangles to turn a ray into a UV coordinate and a world point, while Guardar and
 * GuardarFoto write the images back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BibliotecaMod
{
    // Un lienzo que se puede pintar: su cara "pintura" lleva una textura propia que
    // se guarda en disco, un archivo por cuadro, y puede tener una foto aparte.
    public class LienzoItem : ShipItem
    {
        /// <summary>
        /// Registry of enabled canvases, searched by stands while a game loads.
        /// </summary>
        public static readonly List<LienzoItem> Todos = new List<LienzoItem>();

        public Texture2D tex;   // la pintura, y también la base blanca de atrás
        /// <summary>
        /// 1024 × 768 = 786 432; Preparar fills px from tex, or tex from px, so the two start out
        /// identical.
        /// </summary>
        public Color32[] px;    // la pintura en memoria; el cuadro tiene 786 432 píxeles

        private SaveablePrefab sp;
        /// <summary>
        /// Set before the file check, so a canvas with no file does not check again; Preparar can
        /// still be called directly.
        /// </summary>
        private bool intentado; // el disco solo se mira una vez por cuadro

        private bool mapa;                 // ya he buscado la cara y su mapa UV
        private Material matPintura;       // el material de la cara "pintura"
        private Transform malla;           // su pose: el mapa va en local

        // De qué punto y en qué direcciones queda cada pintura, en la malla sin escalar.
        private Vector3 origen, ejeU, ejeV;
        /// <summary>
        /// Unit vector perpendicular to the face, taken from ejeU × ejeV; RayoAUV builds its plane
        /// from it.
        /// </summary>
        private Vector3 normal;

        private int[] triPintura;
        private Vector3[] vertPintura;   // local a la malla, sin su escala
        private Vector2[] uvPintura;

        /// <summary>
        /// The save system's instance id, or 0 without a SaveablePrefab; every disk operation skips
        /// id 0.
        /// </summary>
        public int Id
        {
            get
            {
                if (sp == null) sp = GetComponent<SaveablePrefab>();
                return sp != null ? sp.instanceId : 0;
            }
        }

        private string Ruta()
        {
            // For example, id 57 gives "57.png" in the canvases folder.
            return Path.Combine(Plugin.CarpetaCuadros(), Id + ".png");
        }

        void OnEnable()  { if (!Todos.Contains(this)) Todos.Add(this); }
        void OnDisable() { Todos.Remove(this); }

        // Se deja poner en un caballete libre.
        public override bool AllowOnItemClick(GoPointerButton apuntado)
        {
            CaballeteItem caballete = apuntado as CaballeteItem;
            // Lets the game accept a click onto a free stand; the stand's OnItemClick then takes
            // the canvas.
            if (caballete != null && caballete.Libre) return true;

            return base.AllowOnItemClick(apuntado);
        }

        public override void ExtraLateUpdate()
        {
            base.ExtraLateUpdate();
            if (!intentado && sold && Id != 0)
            {
                intentado = true;
                // Only an existing file triggers Preparar here; a canvas with no saved painting
                // stays untextured until Preparar is called.
                if (File.Exists(Ruta())) Preparar();
            }
        }

        // ---- La pintura en el disco, un archivo por cuadro ----
        // Pone la pintura en la cara: la del disco si la hay (ajustada al tamaño del
        // cuadro) y si no la base. Sin el mapa de UV no hace nada.
        public bool Preparar()
        {
            // Without the mapped face there is no material to receive the texture, so nothing is
            // created.
            if (!PrepararMapa()) return false;

            if (tex == null)
            {
                tex = new Texture2D(1024, 768, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                bool cargado = false;
                if (Id != 0 && File.Exists(Ruta()))
                {
                    try
                    {
                        bool leido = tex.LoadImage(File.ReadAllBytes(Ruta()));
                        // LoadImage resizes the texture to the file's size, so an image of another
                        // size is rescaled to 1024×768 on the GPU.
                        if (leido && (tex.width != 1024 || tex.height != 768)) tex = Agrandar(tex);
                        cargado = leido && tex.width == 1024 && tex.height == 768;
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning("LIENZO: no he podido leer " + Ruta() + ": " + ex.Message); }
                    // A failed load, or one that still has the wrong size, is reset to 1024×768
                    // before the base is drawn.
                    if (!cargado) tex.Resize(1024, 768, TextureFormat.RGBA32, false);
                }

                if (cargado) px = tex.GetPixels32();
                else
                {
                    px = new Color32[1024 * 768];
                    // Builds the base image pixel by pixel from each index, then uploads it so tex
                    // and px agree.
                    for (int i = 0; i < px.Length; i++) px[i] = Plugin.Base(i);
                    tex.SetPixels32(px);
                    tex.Apply(false);
                }
            }

            // Covers a tex that already existed while px did not.
            if (px == null) px = tex.GetPixels32();
            if (matPintura != null)
            {
                matPintura.mainTexture = tex;
                // A white tint shows the texture in its own colours.
                matPintura.color = Color.white;
            }
            return true;
        }

        // Lleva una pintura de otro tamaño al del cuadro.
        private static Texture2D Agrandar(Texture2D vieja)
        {
            // Bilinear sampling smooths the blit when the size changes.
            vieja.filterMode = FilterMode.Bilinear;
            RenderTexture rt = RenderTexture.GetTemporary(1024, 768, 0);
            Graphics.Blit(vieja, rt);
            // Saves the active render target and restores it afterwards, so later rendering is not
            // left pointed at the temporary one.
            RenderTexture antes = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D nueva = new Texture2D(1024, 768, TextureFormat.RGBA32, false);
            nueva.wrapMode = TextureWrapMode.Clamp;
            // ReadPixels copies from the active render texture, which is why rt is made active
            // first.
            nueva.ReadPixels(new Rect(0f, 0f, 1024f, 768f), 0, 0);
            nueva.Apply(false);
            RenderTexture.active = antes;
            RenderTexture.ReleaseTemporary(rt);
            // The old texture is destroyed here, so callers must keep the returned one, as
            // Preparar does by reassigning tex.
            Destroy(vieja);
            return nueva;
        }

        // ---- La cara de pintura ----
        // Busca la cara llamada "pintura" y aprende dónde te está pintando. Lo sabe por
        // la propia malla, así que a un cuadro más grande le vale igual.
        private bool PrepararMapa()
        {
            if (mapa) return true;
            // Only the first MeshFilter found among the children is used.
            MeshFilter fm = GetComponentInChildren<MeshFilter>();
            MeshRenderer mr = fm != null ? fm.GetComponent<MeshRenderer>() : null;
            if (fm == null || mr == null || fm.sharedMesh == null) { Plugin.Log.LogError("LIENZO: no tiene malla"); return false; }

            Mesh m = fm.sharedMesh;
            // Vertices, UVs and triangles can only be read from a readable mesh.
            if (!m.isReadable) { Plugin.Log.LogError("LIENZO: la malla no se puede leer (falta Read/Write en Unity)"); return false; }
            Material[] mats = mr.sharedMaterials;

            int i = -1;
            for (int k = 0; k < mats.Length; k++)
                if (mats[k] != null && mats[k].name.StartsWith("pintura")) i = k;
            if (i < 0 || i >= m.subMeshCount) { Plugin.Log.LogError("LIENZO: no encuentro la cara 'pintura'"); return false; }

            int[] tri = m.GetTriangles(i);
            Vector3[] vert = m.vertices;
            Vector2[] uv = m.uv;
            if (tri.Length < 3 || uv == null || uv.Length != vert.Length) { Plugin.Log.LogError("LIENZO: la cara 'pintura' no tiene UV"); return false; }

            // Las pinturas caben en un rectángulo en UV, así que basta con los vértices
            // que tocan sus tres esquinas.
            int e = tri[0], ae = tri[0], ai = tri[0];
            // Finds the vertex with the smallest u+v (bottom-left), the largest u−v (bottom-right)
            // and the largest v−u (top-left). For corners (0,0),(1,0),(0,1),(1,1), the sums
            // 0,1,1,2 give e=(0,0), u−v gives ae=(1,0) and v−u gives ai=(0,1).
            foreach (int v in tri)
            {
                if (uv[v].x + uv[v].y < uv[e].x + uv[e].y) e = v;
                if (uv[v].x - uv[v].y > uv[ae].x - uv[ae].y) ae = v;
                if (uv[v].y - uv[v].x > uv[ai].y - uv[ai].x) ai = v;
            }

            // dx is the u span of the bottom edge and dy is the v span of the left edge; below
            // 0.01 the divisions that follow would blow up.
            float dx = uv[ae].x - uv[e].x, dy = uv[ai].y - uv[e].y;
            if (Mathf.Abs(dx) < 0.01f || Mathf.Abs(dy) < 0.01f) { Plugin.Log.LogError("LIENZO: el UV de la cara 'pintura' no sirve"); return false; }

            // ejeU and ejeV are the local displacement per unit of u and of v, and origen is where
            // uv (0,0) falls, so a local point = origen + ejeU·u + ejeV·v.
            ejeU = (vert[ae] - vert[e]) / dx;
            ejeV = (vert[ai] - vert[e]) / dy;
            origen = vert[e] - ejeU * uv[e].x - ejeV * uv[e].y;
            normal = Vector3.Cross(ejeU, ejeV).normalized;
            malla = fm.transform;
            triPintura = tri; vertPintura = vert; uvPintura = uv;

            Material[] pm = mr.materials;   // copia: lo que le ponga no me toca el prefab
            matPintura = pm[i];
            mapa = true;
            return true;
        }

        // Donde el rayo cae dentro de la cara: el triángulo más cercano que cruza, en UV
        // y en el mundo. Sin triángulos, el punto del plano de la cara.
        public bool RayoAUV(Ray r, out Vector2 uv, out Vector3 punto)
        {
            uv = Vector2.zero; punto = Vector3.zero;
            if (!PrepararMapa()) return false;

            if (triPintura != null)
            {
                // Moves the ray into the mesh's local space, where the stored vertices are; d
                // keeps the local scale, so o + d·dist maps back to the right world point.
                Vector3 o = malla.InverseTransformPoint(r.origin);
                Vector3 d = malla.InverseTransformDirection(r.direction);
                float mejor = float.MaxValue; bool ok = false;
                // Möller–Trumbore test for each triangle: u and v are the barycentric weights of B
                // and C, and a hit must have u≥0, v≥0 and u+v≤1.
                for (int k = 0; k + 2 < triPintura.Length; k += 3)
                {
                    Vector3 A = vertPintura[triPintura[k]], B = vertPintura[triPintura[k + 1]], C = vertPintura[triPintura[k + 2]];
                    Vector3 ab = B - A, ac = C - A;
                    Vector3 p = Vector3.Cross(d, ac);
                    float det = Vector3.Dot(ab, p);
                    if (Mathf.Abs(det) < 1e-9f) continue;      // de lado: no acierta
                    float inv = 1f / det;
                    Vector3 t = o - A;
                    float u = Vector3.Dot(t, p) * inv;
                    if (u < 0f || u > 1f) continue;
                    Vector3 q = Vector3.Cross(t, ab);
                    float v = Vector3.Dot(d, q) * inv;
                    if (v < 0f || u + v > 1f) continue;
                    float dist = Vector3.Dot(ac, q) * inv;
                    // Keeps only the nearest hit in front of the ray origin.
                    if (dist <= 0f || dist >= mejor) continue;
                    mejor = dist; ok = true;
                    // Donde cae ESE triángulo del rayo, en UV y en el mundo.
                    uv = uvPintura[triPintura[k]] * (1f - u - v) + uvPintura[triPintura[k + 1]] * u + uvPintura[triPintura[k + 2]] * v;
                    punto = malla.TransformPoint(o + d * dist);
                }
                return ok;
            }

            Plane P = new Plane(malla.TransformDirection(normal), malla.TransformPoint(origen));
            if (!P.Raycast(r, out float dd)) return false;
            punto = r.GetPoint(dd);
            // Projects the local offset onto each axis and divides by that axis's squared length;
            // an offset of ejeU/2 gives x=0.5 whatever the length of ejeU.
            Vector3 loc = malla.InverseTransformPoint(punto) - origen;
            float x = Vector3.Dot(loc, ejeU) / ejeU.sqrMagnitude;
            float y = Vector3.Dot(loc, ejeV) / ejeV.sqrMagnitude;
            uv = new Vector2(x, y);
            // Only points inside the 0..1 UV square count as hits.
            return x >= 0f && x <= 1f && y >= 0f && y <= 1f;
        }

        // La dirección horizontal del lienzo en el mundo.
        public Vector3 EjeU() { return mapa ? malla.TransformVector(ejeU) : Vector3.right; }

        // ---- La foto del cuadro ----
        // Un archivo aparte de la pintura.

        private int fotoMirada = -1; // -1 no lo he mirado, 0 no hay, 1 hay

        private string RutaFoto()
        {
            return Path.Combine(Plugin.CarpetaCuadros(), Id + "_foto.png");
        }

        public bool TieneFoto()
        {
            if (Id == 0) return false;
            // The first call checks the disk; later calls use the cached answer, which GuardarFoto
            // updates.
            if (fotoMirada < 0) fotoMirada = File.Exists(RutaFoto()) ? 1 : 0;
            return fotoMirada == 1;
        }

        public void GuardarFoto(Texture2D f)
        {
            if (f == null || Id == 0) return;
            // Creates the folder first so the write works on a fresh install, then marks the photo
            // as present.
            try { Directory.CreateDirectory(Plugin.CarpetaCuadros()); File.WriteAllBytes(RutaFoto(), f.EncodeToPNG()); fotoMirada = 1; }
            catch (Exception ex) { Plugin.Log.LogWarning("LIENZO: no he podido guardar la foto: " + ex.Message); }
        }

        public Texture2D CargarFoto()
        {
            try
            {
                // A missing file makes ReadAllBytes throw, which is logged, before any texture is made.
                byte[] datos = File.ReadAllBytes(RutaFoto());
                // LoadImage replaces the 2×2 size with the image's own.
                Texture2D f = new Texture2D(2, 2, TextureFormat.RGB24, false);
                if (f.LoadImage(datos)) return f;
                // Bytes that are not an image free the texture and return null.
                Destroy(f);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("LIENZO: no he podido leer la foto: " + ex.Message); }
            return null;
        }

        // Guarda la pintura en su archivo.
        public void Guardar()
        {
            // There is nothing to save until Preparar has made the texture.
            if (tex == null || Id == 0) return;
            try
            {
                Directory.CreateDirectory(Plugin.CarpetaCuadros());
                File.WriteAllBytes(Ruta(), tex.EncodeToPNG());
                Plugin.Log.LogInfo("LIENZO: cuadro guardado en " + Ruta());
            }
            catch (Exception ex) { Plugin.Log.LogWarning("LIENZO: no he podido guardar el cuadro: " + ex.Message); }
        }
    }
}
