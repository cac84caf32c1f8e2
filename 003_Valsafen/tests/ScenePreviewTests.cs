/*
 * Tests that a ScenePreview loads a sample model in the background and draws it through the
 * container's transform, capping each mesh at the given quality and splitting instanced meshes
 * into chunks; that Dispose releases the materials it made; and that NodeEntry equality and
 * hashing ignore the third constructor argument.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using StreamingOcclusion.Internal;
using UnityEngine;
using Valsafen;
using Xunit;

public class ScenePreviewTests
{
    static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "Data", "SampleModel.json");

    [Fact]
    public void DrawsTheSampleAtTheContainerCappedAtItsQualityAndDisposeReleasesIt()
    {
        // The material counter is process-wide, so only the change from this value is checked.
        int materialsBefore = GlobalMaterialCount.Count;
        var container = new GameObject("container").transform;
        container.position = new Vector3(1f, 2f, 3f);
        var preview = new ScenePreview(new Uri(SamplePath).AbsoluteUri, "hash", container, 1, CancellationToken.None);

        // The host draws every frame; the model loads in the background.
        for (int frame = 0; frame < 1000 && Graphics.DrawCalls.Count == 0; frame++)
        {
            // Up to 1000 passes of at least 5 ms each; the loop ends as soon as any draw call has
            // been recorded.
            Thread.Sleep(5);
            PlayerLoop.RunFrame();
            preview.Draw();
        }
        var calls = Graphics.DrawCalls.ToList();

        // The tower (quality 3) is capped at 1; the shed keeps its own quality 2.
        var plain = calls.Where(c => !c.instanced).ToList();
        Assert.Equal(new[] { "wall_q1", "shed_q2", "tower_q1" }, plain.Select(c => c.mesh.name));
        Assert.All(plain, c => Assert.Equal(container.localToWorldMatrix, c.matrices.Single()));

        var chunks = calls.Where(c => c.instanced).ToList();
        // 1200 post instances in chunks of at most 511: 511 + 511 + 178, so chunks[1] starts at
        // instance 511.
        Assert.Equal(new[] { 511, 511, 178 }, chunks.Select(c => c.matrices.Length));
        Assert.All(chunks, c => Assert.Equal("posts_q1", c.mesh.name));
        // Instance 511 is [-16.5, 0, 11] in the model, moved by the container.
        Assert.Equal(new Vector3(-15.5f, 2f, 14f), chunks[1].matrices[0].GetPosition());
        Assert.Equal(materialsBefore + 4, GlobalMaterialCount.Count);

        preview.Dispose();
        Assert.Equal(materialsBefore, GlobalMaterialCount.Count);
        // Every mesh and material the calls used must read as null after Dispose, so the preview
        // destroyed them.
        Assert.All(calls, c => Assert.True(c.mesh == null && c.material == null));
    }

    [Fact]
    public void NodeEntriesAreEqualByTargetReferenceAndQualityNotVersion()
    {
        var cell = new OcclusionCell();
        Assert.Equal(new NodeEntry(cell, 2, 1), new NodeEntry(cell, 2, 7));
        Assert.Equal(new NodeEntry(cell, 2, 1).GetHashCode(), new NodeEntry(cell, 2, 7).GetHashCode());
        // A different cell instance with the same quality is unequal, so the cell is compared by
        // reference.
        Assert.True(new NodeEntry(cell, 2) != new NodeEntry(cell, 3));
        Assert.True(new NodeEntry(cell, 2) != new NodeEntry(new OcclusionCell(), 2));
        Assert.False(new NodeEntry(cell, 2).Equals((object)"other"));
    }
}
