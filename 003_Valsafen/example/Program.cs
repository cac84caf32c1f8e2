// The host's part for ScenePreview: a container, the sample model at quality level 1, a few frames of the
// engine stand-in's player loop, and the draw calls the stand-in recorded in the last frame.
// Then the host's part for the occlusion culling: a camera, a game object with StreamControllerImplementation
// on the sample model with its bounding-box-only config on, a few hundred frames, each part shown or hidden,
// with its render data and collider (the shed, hidden long enough, is released and stands in with its box);
// the camera moves behind the shed, and after more frames the parts are printed again.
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
bool loaded = PlayerLoop.RunFramesUntil(() => Graphics.DrawCalls.Count > 0, 3000);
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
UnityEngine.Object.Destroy(container);

var camera = new GameObject("Camera").AddComponent<Camera>();
camera.transform.position = new Vector3(0f, 2f, 0f);
var streamed = new GameObject("Streamed model");
var controller = streamed.AddComponent<StreamControllerImplementation>();
controller.url = url;
controller.viewerCamera = camera;
controller.boundingBoxOnlyConfig = new StreamControllerImplementation.BoundingBoxOnlyConfig { useBboxOnlyPartitions = true, bboxOnlyPartitionPadding = 0.25f };
// The model's parts appear under the controller once it has loaded.
bool streamedIn = PlayerLoop.RunFramesUntil(() => streamed.transform.childCount > 0, 3000);
PlayerLoop.RunFramesUntil(() => false, 300);
PrintParts("Camera at (0, 2, 0) looking +Z, the shed behind the wall");
camera.transform.position = new Vector3(0f, 2f, 40f);
camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
PlayerLoop.RunFramesUntil(() => false, 60);
PrintParts("Camera at (0, 2, 40) looking -Z, the shed in front");
UnityEngine.Object.Destroy(streamed);
return loaded && streamedIn ? 0 : 1;

void PrintParts(string title)
{
    Console.WriteLine($"Frame {Time.frameCount}: {title}");
    foreach (var part in streamed.GetComponentsInChildren<MeshRenderer>())
    {
        var collider = part.GetComponent<MeshCollider>();
        string renderData = part.GetComponent<MeshFilter>().sharedMesh != null ? "loaded  " : "released";
        Console.WriteLine($"  {part.gameObject.name,-6} {(part.enabled ? "shown " : "hidden")}  renderer {(part.enabled ? "on " : "off")}  shadows {part.shadowCastingMode,-11}  render data {renderData}  collider {(collider == null ? "none" : collider.sharedMesh.name)}");
    }
}

/// <summary>Draws the preview every frame, as a host script would.</summary>
class PreviewHost : MonoBehaviour
{
    public ScenePreview Preview;

    void Update() => Preview.Draw();
}
