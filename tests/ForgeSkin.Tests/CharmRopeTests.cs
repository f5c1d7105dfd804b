/*
 * Tests CharmRope, which turns a Charm into a rope of nodes that hangs from an anchor matrix and
 * can be meshed. Rest lays the nodes out along the anchor's rest direction, Update steps them with
 * a time and a third vector, and Pendant and Mesh read the resulting state. Nodes is a flat xyz
 * array of Segments + 2 points: the anchor, one point per segment end, and the pendant 0.02 past
 * the chain's end.
 */
using ForgeSkin.Format;
using Xunit;

namespace ForgeSkin.Tests;

public class CharmRopeTests
{
    // Column-major: the anchor at (1, 2, 3), turned a quarter about z so its rest direction (-y) points along +x.
    private static readonly double[] Tilted = [0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 1, 2, 3, 1];

    /// <summary>
    /// Measures the distance between nodes a and b in the flat xyz array.
    /// </summary>
    private static double Distance(double[] p, int a, int b) =>
        Math.Sqrt(Math.Pow(p[a * 3] - p[b * 3], 2) + Math.Pow(p[a * 3 + 1] - p[b * 3 + 1], 2) + Math.Pow(p[a * 3 + 2] - p[b * 3 + 2], 2));

    [Fact]
    public void A_charm_laid_out_sideways_settles_hanging_below_its_anchor()
    {
        var charm = new Charm { Length = 0.1f, Segments = 4, Thickness = 0.004f, Style = CharmStyle.Chain };
        var rope = new CharmRope(charm, 0.02);
        rope.Rest(Tilted);
        var p = rope.Nodes;
        // At rest, node 5 lies at x = 1 + 0.1 + 0.02 = 1.12: the anchor, plus the whole length,
        // plus the pendant's extra 0.02.
        Assert.Equal(1.12, p[5 * 3], 6); // laid out along the anchor's -y
        // Runs 300 frames of 1/60 s, five seconds in all, with the anchor held still.
        for (var frame = 1; frame <= 300; frame++) rope.Update(frame / 60.0, Tilted, [0, 0, 0]);

        var pose = new double[7];
        rope.Pendant(pose);
        Assert.InRange(p[5 * 3 + 1], 2 - 0.12, 2 - 0.1);    // the pendant hangs almost straight down
        Assert.InRange(Math.Abs(p[5 * 3] - 1), 0, 0.03);
        Assert.Equal(p[4 * 3 + 1], pose[1]);                 // the pendant's pose sits at the chain's end
        // Every segment stays 0.1 / 4 = 0.025 long, and the pendant stays 0.02 from the chain's
        // end.
        for (var i = 1; i <= 4; i++) Assert.Equal(0.025, Distance(p, i, i - 1), 6);
        Assert.Equal(0.02, Distance(p, 5, 4), 6);
    }

    [Theory]
    [InlineData(CharmStyle.Cord)]
    [InlineData(CharmStyle.Chain)]
    [InlineData(CharmStyle.Beads)]
    public void The_mesh_indexes_only_the_vertices_it_writes(CharmStyle style)
    {
        var rope = new CharmRope(new Charm { Length = 0.08f, Segments = 6, Thickness = 0.005f, Style = style }, 0.01);
        rope.Rest(Tilted);
        rope.Update(0.5, Tilted, [0, 0, 0]);
        var vertices = new float[rope.VertexCount * 3];
        var normals = new float[rope.VertexCount * 3];
        rope.Mesh(Tilted, vertices, normals);

        var triangles = rope.Triangles();
        Assert.Equal(0, triangles.Length % 3);
        // The largest index equals VertexCount - 1, so no triangle points beyond the vertices Mesh
        // filled in. Every normal written must also be of unit length.
        Assert.Equal(rope.VertexCount - 1, triangles.Max());
        for (var v = 0; v < rope.VertexCount; v++)
            Assert.Equal(1, Math.Sqrt(normals[v * 3] * normals[v * 3] + normals[v * 3 + 1] * normals[v * 3 + 1] + normals[v * 3 + 2] * normals[v * 3 + 2]), 4);
    }

    [Theory]
    [InlineData(0.1f, 300, 20)] // no segment shorter than 5 mm
    [InlineData(0.05f, 0, 1)]   // at least one
    public void Segments_are_capped_by_length(float length, int segments, int expected)
    {
        var rope = new CharmRope(new Charm { Length = length, Segments = segments }, 0.01);
        Assert.Equal((expected + 2) * 3, rope.Nodes.Length);
    }
}
