/*
 * Tests of the streamed occlusion culling, run with xUnit on Unity objects: the controller end to
 * end on the sample model, the priority-target queue and collider registry, when a part hides or
 * stays shown, the static-camera grace, and how rays are set up and handed out. Each test drives
 * frames through PlayerLoop.RunFrame or RunFramesUntil and reads the result from renderers,
 * colliders and GlobalMaterialCount. Queued targets and the camera-static flag are static state
 * shared across tests, so the constructor resets them before each test. Every object a test makes
 * through Root is destroyed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StreamingOcclusion.Internal;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Valsafen;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// xUnit builds a new instance for each test, so the constructor and Dispose bracket every test.
/// </summary>
public class OcclusionCullingTests : IDisposable
{
    /// <summary>
    /// The sample model is looked up next to the test binaries, under Data.
    /// </summary>
    static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "Data", "SampleModel.json");
    readonly List<GameObject> roots = new List<GameObject>();

    /// <summary>
    /// The loop repeats because one DequeueTargets call hands out at most 100 targets, as the queue
    /// test below shows. It stops once a call returns none.
    /// </summary>
    public OcclusionCullingTests()
    {
        // Targets that earlier tests queued are dropped; the camera counts as moving until a culling says otherwise.
        while (OcclusionComponentManager.DequeueTargets(new NativeArray<float3>(100, Allocator.Temp)) > 0) { }
        StreamingOcclusionCullingObject.SetCameraStatic(false);
    }

    /// <summary>
    /// Destroying a root also destroys the objects parented under it, so parts made with a parent
    /// need no entry of their own.
    /// </summary>
    public void Dispose() => roots.ForEach(Object.Destroy);

    GameObject Root(string name)
    {
        var go = new GameObject(name);
        roots.Add(go);
        return go;
    }

    /// <summary>
    /// With yaw 0 the camera looks along +z; with 180 it looks along -z.
    /// </summary>
    Camera NewCamera(Vector3 position, float yaw = 0f)
    {
        var camera = Root("camera").AddComponent<Camera>();
        camera.transform.position = position;
        camera.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        return camera;
    }

    /// <summary>A cube part set up as the controller sets one up, but with no collider, so no ray ever hits it.</summary>
    StreamingOcclusionCullingObject Part(Camera camera, Vector3 centre, float size, Transform parent = null)
    {
        var go = parent == null ? Root("part") : new GameObject("part");
        go.transform.SetParent(parent);
        go.transform.position = centre;
        var half = Vector3.one * (size / 2f);
        // A mesh with only the two corner vertices and no triangles still gives the renderer
        // bounds of size across each axis.
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { -half, half } };
        go.AddComponent<MeshRenderer>();
        var part = go.AddComponent<StreamingOcclusionCullingObject>();
        var model = new ModelImplementation(null, "hash", "url", CancellationToken.None) { ViewerCamera = camera };
        // default is a BoundingBoxOnlyConfig with useBboxOnlyPartitions off and zero padding. ~0
        // is a mask of every layer.
        part.Initialize(new BoundingBox(-half, half), model, new StreamingOcclusionCullingObject.MeshColliderData { DidAddCollider = true }, default, ~0);
        return part;
    }

    /// <summary>
    /// A part counts as shown while its renderer is enabled.
    /// </summary>
    static bool Shown(Component part) => part.GetComponent<MeshRenderer>().enabled;

    /// <summary>
    /// Counts frames until the part hides, capped at 600, so a part that never hides returns 600.
    /// beforeFrame runs before each frame. The expected 180 to 182 frames below match the 3 s
    /// minimum delay if each frame is 1/60 s.
    /// </summary>
    static int FramesUntilHidden(Component part, Action beforeFrame = null)
    {
        int frames = 0;
        for (; Shown(part) && frames < 600; frames++)
        {
            beforeFrame?.Invoke();
            PlayerLoop.RunFrame();
        }
        return frames;
    }

    [Fact]
    public void ControllerHidesTheShedBehindTheWallKeepsWhatRaysHitAndAHitShowsTheShedAfterTheCameraMoves()
    {
        // The camera stands at eye height at the origin and looks along +z, toward the wall with
        // the shed behind it.
        var camera = NewCamera(new Vector3(0f, 2f, 0f));
        var controller = Root("model").AddComponent<StreamControllerImplementation>();
        controller.url = SamplePath;
        controller.viewerCamera = camera;
        // Start is async, so parts appear only after the file read and the loads finish. Until
        // then the controller has no children.
        Assert.True(PlayerLoop.RunFramesUntil(() => controller.transform.childCount > 0, 3000));
        var parts = controller.GetComponentsInChildren<MeshRenderer>().ToDictionary(r => r.gameObject.name);

        // The condition is never true, so this just runs 300 frames, past the 3 s hiding delay.
        PlayerLoop.RunFramesUntil(() => false, 300);
        Assert.Equal(new[] { "wall", "tower", "posts" }, parts.Values.Where(r => r.enabled).Select(r => r.gameObject.name));
        // The hidden shed stays in place as a shadow caster only, while shown parts cast shadows
        // normally.
        Assert.Equal(ShadowCastingMode.ShadowsOnly, parts["shed"].shadowCastingMode);
        Assert.Equal(ShadowCastingMode.On, parts["wall"].shadowCastingMode);

        // From z = 40, looking back along -z, rays reach the shed directly.
        camera.transform.position = new Vector3(0f, 2f, 40f);
        camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        Assert.True(PlayerLoop.RunFramesUntil(() => parts["shed"].enabled, 30));
        Assert.Equal(ShadowCastingMode.On, parts["shed"].shadowCastingMode);
    }

    [Fact]
    public void ControllerReleasesAPartHiddenLongEnoughStandsInWithItsBoxThatRaysReachAndReloadsItOnceShown()
    {
        var camera = NewCamera(new Vector3(0f, 2f, 0f));
        var controller = Root("model").AddComponent<StreamControllerImplementation>();
        controller.url = SamplePath;
        controller.viewerCamera = camera;
        controller.boundingBoxOnlyConfig = new StreamControllerImplementation.BoundingBoxOnlyConfig { useBboxOnlyPartitions = true, bboxOnlyPartitionPadding = 0.25f };
        Assert.True(PlayerLoop.RunFramesUntil(() => controller.transform.childCount > 0, 3000));
        var shed = controller.GetComponentsInChildren<MeshRenderer>().Single(r => r.gameObject.name == "shed").gameObject;
        Mesh loaded = shed.GetComponent<MeshFilter>().sharedMesh;
        // The count once every part is loaded; releasing the shed's RenderNode lowers it by one.
        int materials = GlobalMaterialCount.Count;

        // The shed hides behind the wall after 3 s; the next check releases its render data, and the part bakes the padded box.
        Assert.True(PlayerLoop.RunFramesUntil(() => GlobalMaterialCount.Count == materials - 1, 400));
        // Two more frames let the part add and bake its box collider.
        PlayerLoop.RunFramesUntil(() => false, 2);
        Assert.False(Shown(shed.transform));
        var box = Assert.Single(shed.GetComponents<MeshCollider>());
        Assert.True(box.sharedMesh.isBakedForPhysics);
        // Padding is 0.25 on every side, so the shed's own box is 4 by 3 by 4 (4.5 - 2 * 0.25 =
        // 4).
        Assert.Equal(new Vector3(0f, 1.5f, 22f), box.bounds.center);
        Assert.Equal(new Vector3(4.5f, 3.5f, 4.5f), box.bounds.size);
        // A fresh manager reads the same static registry, so ray hits on the box reach the shed's
        // culling object.
        Assert.Same(shed.GetComponent<StreamingOcclusionCullingObject>(), new OcclusionComponentManager().GetOcclusionObject(box.GetInstanceID()));

        // A ray reaches the box once the camera is behind the wall: the shed is shown and loaded again.
        camera.transform.position = new Vector3(0f, 2f, 40f);
        camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        // Once shown, the shed is loaded and unoccluded again, so UpdateRenderData calls Reload.
        // The new RenderNode raises the material count back.
        Assert.True(PlayerLoop.RunFramesUntil(() => Shown(shed.transform) && GlobalMaterialCount.Count == materials, 30));
        Mesh reloaded = shed.GetComponent<MeshFilter>().sharedMesh;
        // Reload builds a new Mesh from the same cell data: a different object with equal
        // vertices.
        Assert.NotSame(loaded, reloaded);
        Assert.Equal(loaded.vertices, reloaded.vertices);
        Assert.NotNull(shed.GetComponent<MeshRenderer>().sharedMaterial);
    }

    [Fact]
    public void PriorityQueueHoldsTwoHundredHandsOutAHundredAFrameAndTheRegistryMapsColliders()
    {
        var buffer = new NativeArray<float3>(150, Allocator.Temp);
        for (int i = 0; i < 250; i++)
            OcclusionComponentManager.RequestTargetedRay(new Vector3(i, 0f, 0f));
        // Of 250 requests only 200 are held. The two batches are x = 0..99 and 100..199, so the
        // last 50 never entered.
        Assert.Equal(100, OcclusionComponentManager.DequeueTargets(buffer));
        Assert.Equal(100, OcclusionComponentManager.DequeueTargets(buffer));
        Assert.Equal(199f, buffer[99].x);
        Assert.Equal(0, OcclusionComponentManager.DequeueTargets(buffer));
        // A smaller buffer takes fewer; more than 100 left behind are dropped as stale.
        for (int i = 0; i < 200; i++)
            OcclusionComponentManager.RequestTargetedRay(Vector3.zero);
        Assert.Equal(50, OcclusionComponentManager.DequeueTargets(new NativeArray<float3>(50, Allocator.Temp)));
        Assert.Equal(0, OcclusionComponentManager.DequeueTargets(buffer));

        var go = Root("part");
        var collider = go.AddComponent<MeshCollider>();
        var part = go.AddComponent<StreamingOcclusionCullingObject>();
        int id = collider.GetInstanceID();
        var manager = new OcclusionComponentManager();
        // Register and Unregister are static; the manager instance reads the shared map.
        OcclusionComponentManager.Register(collider, part);
        Assert.Same(part, manager.GetOcclusionObject(id));
        Assert.True(manager.Add(id));
        Assert.False(manager.Add(id));
        // Here ClearIfNeeded empties the pending set, so the same collider counts as new again.
        manager.ClearIfNeeded();
        Assert.True(manager.Add(id));
        OcclusionComponentManager.Unregister(collider);
        Assert.Null(manager.GetOcclusionObject(id));
    }

    [Fact]
    public void PartOffScreenKeepsItsStateAndHidesOnlyOnceInViewWithoutHits()
    {
        // Yaw 180 turns the camera away from the part at z = 10, so the part is off screen.
        var camera = NewCamera(Vector3.zero, 180f);
        var part = Part(camera, new Vector3(0f, 0f, 10f), 2f);
        PlayerLoop.RunFramesUntil(() => false, 300);
        Assert.False(part.CheckOnScreen());
        Assert.True(Shown(part));

        camera.transform.rotation = Quaternion.identity;
        Assert.InRange(FramesUntilHidden(part), 180, 182);
        // Turned away again, the hidden part keeps its hidden state rather than reappearing.
        camera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        PlayerLoop.RunFramesUntil(() => false, 60);
        Assert.False(Shown(part));

        // A part of a model with no viewer camera counts as on screen, and hides without hits all the same.
        Assert.InRange(FramesUntilHidden(Part(null, new Vector3(0f, 0f, 10f), 2f)), 180, 182);
    }

    [Fact]
    public void TinyPartsAndDistantOnlyChildrenStayShownWhereOthersHide()
    {
        var camera = NewCamera(Vector3.zero);
        // 0.1 across: tiny at 40 units (0.03 < 1600 * 2.5e-5), not at 30.
        var tiny = Part(camera, new Vector3(0f, 0f, 40f), 0.1f);
        // At about 30 units the bound is roughly 900 * 2.5e-5 = 0.0225, below 0.03, so this part
        // is not tiny and hides.
        var notTiny = Part(camera, new Vector3(2f, 0f, 30f), 0.1f);
        // The only child of its parent, unlike the two siblings under pair, stays shown at 60
        // units.
        var onlyChild = Part(camera, new Vector3(-5f, 0f, 60f), 2f, Root("parent").transform);
        var pair = Root("pair").transform;
        var sibling = Part(camera, new Vector3(5f, 0f, 60f), 2f, pair);
        Part(camera, new Vector3(8f, 0f, 60f), 2f, pair);
        PlayerLoop.RunFramesUntil(() => false, 300);
        Assert.True(Shown(tiny) && Shown(onlyChild));
        Assert.False(Shown(notTiny) || Shown(sibling));
    }

    /// <summary>
    /// The part has no collider, so rays never hit it. Before each frame the camera's x alternates
    /// between 0 and jitter by frame parity, then the culling updates with 4 slices of 16 rays.
    /// </summary>
    int HideFrameWithCulling(float jitter)
    {
        var camera = NewCamera(Vector3.zero);
        var part = Part(camera, new Vector3(0f, 0f, 10f), 2f);
        var culling = new StreamingOcclusionCulling(4, 16, ~0, new OcclusionComponentManager());
        int frames = FramesUntilHidden(part, () =>
        {
            camera.transform.position = new Vector3(Time.frameCount % 2 * jitter, 0f, 0f);
            culling.Update(camera);
        });
        culling.OnDestroy();
        return frames;
    }

    [Fact]
    public void StaticCameraDelaysHidingByTheHalfSecondGraceAndUnderAMillimetreCountsAsStatic()
    {
        // A jitter of 1 cm counts as moving, so no grace applies.
        int moving = HideFrameWithCulling(0.01f);
        Assert.InRange(moving, 180, 182);
        // Moves under a millimetre count as static. The first frame counts as moving, and the frame the grace
        // runs out already counts down: 28 frames more.
        Assert.InRange(HideFrameWithCulling(0.0005f) - moving, 27, 29);
    }

    [Fact]
    public void RaysStartAtHaltonPointsAfterThePriorityTargets()
    {
        var halton = new HaltonVectorBuffer(4, 1);
        // Bases 2 and 3 from index 1: x runs 1/2, 1/4, 3/4, 1/8 and y runs 1/3, 2/3, 1/9, 4/9.
        float[] expected = { 1 / 2f, 1 / 3f, 1 / 4f, 2 / 3f, 3 / 4f, 1 / 9f, 1 / 8f, 4 / 9f };
        Assert.Equal(expected, halton.HaltonVectors.SelectMany(v => new[] { v.x, v.y }), new FloatComparer());

        var camera = NewCamera(new Vector3(1f, 2f, 3f), 30f);
        var inverse = new NativeArray<float4x4>(1, Allocator.Temp);
        new MatrixInverseJob { ProjectionMatrix = camera.projectionMatrix, ViewMatrix = camera.worldToCameraMatrix, InverseViewProjectionMatrix = inverse }.Schedule();
        var targets = new NativeArray<float3>(1, Allocator.Temp);
        targets[0] = new float3(5f, 2f, 3f);
        var commands = new NativeArray<RaycastCommand>(3, Allocator.Temp);
        new RaycastSetupJob
        {
            HaltonVectors = halton.HaltonVectors, Commands = commands, InverseViewProjectionMatrix = inverse, CameraPosition = camera.transform.position,
            FarClipPlane = 1000f, LayerMask = ~0, HaltonBaseIndex = 3, TotalRayCount = 4, PriorityTargets = targets, PriorityCount = 1,
        }.Schedule(3, 1);
        // The one priority target comes first: from (1, 2, 3) to (5, 2, 3) is (4, 0, 0),
        // normalized to right.
        Assert.Equal(Vector3.right, commands[0].direction);
        // Samples 3, then 0 (wrapped), span the view and 0.1 past its edges: viewport = 1.2 * sample - 0.1.
        Vector3 Viewport(RaycastCommand c) => camera.WorldToViewportPoint(c.from + c.direction);
        // Sample 3 is (1/8, 4/9), giving 1.2 * 0.125 - 0.1 = 0.05 and 1.2 * 0.4444 - 0.1 = 0.4333.
        // Sample 0 is (1/2, 1/3), giving 0.5 and 0.3.
        Assert.Equal(new[] { 0.05f, 0.4333f, 0.5f, 0.3f }, new[] { Viewport(commands[1]).x, Viewport(commands[1]).y, Viewport(commands[2]).x, Viewport(commands[2]).y }, new FloatComparer());
        halton.Dispose();
    }

    [Fact]
    public void ABatchWithFewerRaysThanWaitingPriorityTargetsCastsTheRestOnLaterFrames()
    {
        var camera = NewCamera(Vector3.zero);
        // One slice of 32 rays takes 32 of the 40 targets on the first frame; the other 8 wait for
        // later frames.
        var culling = new StreamingOcclusionCulling(1, 32, ~0, new OcclusionComponentManager());
        for (int i = 0; i < 40; i++)
            OcclusionComponentManager.RequestTargetedRay(new Vector3(i, 0f, 10f));
        for (int frame = 0; frame < 4; frame++)
        {
            PlayerLoop.RunFrame();
            culling.Update(camera);
        }
        Assert.Equal(0, OcclusionComponentManager.DequeueTargets(new NativeArray<float3>(100, Allocator.Temp)));
        culling.OnDestroy();
    }

    /// <summary>
    /// Floats within 1e-3 count as equal. Every hash is 0, so values that compare equal always
    /// share a hash.
    /// </summary>
    class FloatComparer : IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-3f;
        public int GetHashCode(float f) => 0;
    }
}
