// Lo que hacen BepInEx y el juego con los sustitutos de stubs/: cargar el plugin en una escena nueva,
// sacar los objetos de sus prefabs y dejar pasar el tiempo. Lo usan el ejemplo y las pruebas.
using System.Linq;
using BibliotecaMod;
using UnityEngine;

public static class Escena
{
    // Lo que hace BepInEx al cargar el plugin, con una escena nueva.
    public static GoPointer Arrancar()
    {
        FrameDriver.Reset();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        new GameObject("Camara") { tag = "MainCamera" }.AddComponent<Camera>();
        new GameObject("Sonidos").AddComponent<UISoundPlayer>();
        return new GameObject("Mano").AddComponent<GoPointer>();
    }

    // Lo que hace el juego al sacar un objeto de su prefab: el objeto, su cuerpo aparte, su id y sus mallas.
    public static T Objeto<T>(string nombre, int id, Vector3 donde) where T : ShipItem, new()
    {
        GameObject go = new GameObject(nombre);
        T item = go.AddComponent<T>();
        go.AddComponent<SaveablePrefab>().instanceId = id;
        go.AddComponent<BoxCollider>();
        Mesh m = new Mesh { name = nombre };
        m.vertices = new[] { new Vector3(-0.5f, -0.375f, 0f), new Vector3(0.5f, -0.375f, 0f), new Vector3(-0.5f, 0.375f, 0f), new Vector3(0.5f, 0.375f, 0f) };
        m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        m.subMeshCount = 2;
        m.SetTriangles(new[] { 0, 2, 1, 2, 3, 1 }, 1);
        go.AddComponent<MeshFilter>().sharedMesh = m;
        string[] materiales = item is LienzoItem ? new[] { "marco", "pintura" } : new[] { "tapa", "izquierda", "derecha" };
        go.AddComponent<MeshRenderer>().sharedMaterials = materiales.Select(n => new Material(Shader.Find("Standard")) { name = n }).ToArray();
        GameObject cuerpo = new GameObject(nombre + " (cuerpo)");
        cuerpo.transform.position = donde;
        cuerpo.AddComponent<Rigidbody>();
        item.itemRigidbodyC = cuerpo.AddComponent<ItemRigidbody>();
        item.sold = true;
        return item;
    }

    // Cuadros de 1/60 s durante tantos segundos (al menos uno).
    public static void Pasos(float segundos)
    {
        for (float t = 0f; t <= segundos; t += 1f / 60f) FrameDriver.Step(1f / 60f);
    }
}
