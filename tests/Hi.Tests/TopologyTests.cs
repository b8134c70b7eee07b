/*
 * Checks the XYZABC machine built from chain codes, for a turning table and a turning head. For
 * each layout the test sets one machine coordinate and compares the table-to-tool transform, the
 * read-back coordinate and the solver's conversions in both directions against poses computed by
 * hand. Neither chain has a B axis, so the B angle of Mc stays NaN throughout. A second test
 * checks that an XML round trip keeps the chain codes, axis identity and resulting tool transform.
 */
using App.Localization;
using DrameLio.Xyzabc;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.NcMech.Xyzabc;
using Xunit;

namespace Hi.Tests;

public class TopologyTests
{
    // Anchor names of the chain code are the table's placeholders (O, X..C, S, w, t).
    static string O => StringTable.CachedText166();
    static string X => StringTable.CachedText152();
    static string Y => StringTable.CachedText153();
    static string Z => StringTable.CachedText154();
    static string A => StringTable.CachedText155();
    static string C => StringTable.CachedText157();
    static string S => StringTable.CachedText151();
    static string W => StringTable.CachedText140();
    static string T => StringTable.CachedText142();
    /// <summary>
    /// Wraps each name in brackets and joins them; for example, names a and b give "[a][b]".
    /// </summary>
    static string Rail(params string[] names) => string.Concat(names.Select(n => $"[{n}]"));

    // A/C trunnion table: the table turns, the tool only moves in Z.
    static readonly string[] RotaryTable = [Rail(O, Y, X, A, C, W), Rail(O, Z, S, T)];
    // A/C fork head: the head turns about the tool tip, the table moves in Y.
    static readonly string[] RotaryHead = [Rail(O, Y, W), Rail(O, X, Z, C, A, S, T)];

    /// <summary>
    /// Point (12, -7, 30), with the A, B and C angles held in the normal's x, y and z; B is NaN
    /// because no chain has that axis.
    /// </summary>
    static readonly dvec3d_t Mc = new(new vec3d_t(12, -7, 30), new vec3d_t(0.4, double.NaN, -1.1));

    /// <summary>
    /// Passes when the Euclidean distance is below 1e-9.
    /// </summary>
    static void AssertNear(vec3d_t expected, vec3d_t actual)
        => Assert.True((expected - actual).Length < 1e-9, $"{expected} != {actual}");

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ToolPoseOnTableFollowsAxes(bool rotaryTable)
    {
        var machine = GeneralXyzabcMachineTool.CreateFromChainCode(string.Join(";", rotaryTable ? RotaryTable : RotaryHead));
        // The machine must report the same per-chain codes it was built from, in order.
        Assert.Equal(rotaryTable ? RotaryTable : RotaryHead, machine.ChainCodes);

        machine.SetMc(Mc);
        var turn = new mat4d_t(vec3d_t.UnitX, Mc.Normal.x) * new mat4d_t(vec3d_t.UnitZ, Mc.Normal.z);
        // Turning table: tip = Rz(c) Rx(a) xyz; turning head about the tip: tip = xyz.
        var tip = rotaryTable ? Mc.Point.GetMulWithoutTrans(turn) : Mc.Point;
        // In both layouts the tool axis is the unit Z turned by the same A and C rotation.
        var axial = vec3d_t.UnitZ.GetMulWithoutTrans(turn);

        // Gets the tool mount pose relative to the table mount.
        Assert.True(machine.Asmb.TryGetMat4d(machine.TableMount, machine.ToolMount, out var mat));
        AssertNear(tip, mat.Trans);
        AssertNear(axial, mat.AxialNormal);
        var read = XyzabcUtil.GetMcXyzabc(machine);
        AssertNear(Mc.Point, read.Point);
        // Only the point and the C angle are compared on read-back.
        Assert.Equal(Mc.Normal.z, read.Normal.z, 12);

        var solver = new XyzabcSolver(machine);
        // Machine coordinate to tool tip point and axis, which must match the hand-computed pose.
        var pn = solver.McToPn(Mc);
        AssertNear(tip, pn.Point);
        AssertNear(axial, pn.Normal);
        // The inverse has to recover A and C to 9 digits and leave B as NaN.
        Assert.True(solver.PnToMc(pn, out var back));
        AssertNear(Mc.Point, back.Point);
        Assert.Equal(Mc.Normal.x, back.Normal.x, 9);
        Assert.True(double.IsNaN(back.Normal.y));
        Assert.Equal(Mc.Normal.z, back.Normal.z, 9);
    }

    [Fact]
    public void MachineRoundTripsThroughXml()
    {
        var machine = GeneralXyzabcMachineTool.CreateFromChainCode(string.Join(";", RotaryHead));
        // Moves the A pivot off its default, so the round trip has a non-default transform to
        // keep.
        machine.TransformerA.Pivot = new vec3d_t(0, 0, 150);
        // Registers the type with XFactory before it is rebuilt from XML.
        GeneralXyzabcMachineTool.Reg();
        var loaded = XFactory.Gen<GeneralXyzabcMachineTool>(machine.MakeXmlSource(null, null, false), null, null);

        Assert.Equal(machine.ChainCodes, loaded.ChainCodes);
        Assert.Equal(machine.AxisA.Guid, loaded.AxisA.Guid);
        // Both machines are compared through the transforms their solvers give for the same Mc.
        var expected = new XyzabcSolver(machine).McToMat(Mc);
        var actual = new XyzabcSolver(loaded).McToMat(Mc);
        AssertNear(expected.Trans, actual.Trans);
        AssertNear(expected.AxialNormal, actual.AxialNormal);
    }
}
