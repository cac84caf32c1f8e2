// The host's part for ScenePreview: a container, the sample model at quality level 1, a few frames of the
// engine stand-in's player loop, and the draw calls the stand-in recorded in the last frame.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Valsafen;

var container = new GameObject("Preview container");
container.transform.position = new Vector3(0f, 0f, 5f);
string url = Path.Combine(AppContext.BaseDirectory, "Data", "SampleModel.json");
var preview = new ScenePreview(url, "sample", container.transform, 1, CancellationToken.None);
container.AddComponent<PreviewHost>().Preview = preview;

// The model loads in the background; Draw draws nothing until it is in.
bool loaded = PlayerLoop.RunFramesUntil(() => Graphics.DrawCalls.Count > 0, 600);
PlayerLoop.RunFrame();
Console.WriteLine($"Frame {Time.frameCount}: {(loaded ? Graphics.DrawCalls.Count : 0)} draw calls for {url}");
foreach (var call in Graphics.DrawCalls)
{
    string kind = call.instanced ? "DrawMeshInstanced" : "DrawMesh";
    Console.WriteLine($"  {kind,-17} {call.mesh.name,-9} {call.matrices.Length,4} x  material {call.material.name} {call.material.color}  first at {call.matrices[0].GetPosition()}");
}

Console.WriteLine($"Materials held: {GlobalMaterialCount.Count}");
preview.Dispose();
Console.WriteLine($"After Dispose: {GlobalMaterialCount.Count} materials held, meshes released: {Graphics.DrawCalls.All(c => c.mesh == null)}");
return loaded ? 0 : 1;

/// <summary>Draws the preview every frame, as a host script would.</summary>
class PreviewHost : MonoBehaviour
{
    public ScenePreview Preview;

    void Update() => Preview.Draw();
}
