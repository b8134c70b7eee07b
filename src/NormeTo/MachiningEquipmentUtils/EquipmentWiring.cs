/*
 * Rebuilds the attachment branches that link an equipment's fixture, workpiece and tool to its
 * machining chain. Rewire detaches and clears whatever branches the list already holds, then
 * appends at most three new ones, skipping any link with a missing end. The same list therefore
 * carries both the previous state in and the result out.
 */
using System;
using System.Collections.Generic;
using Hi.Common;
using Hi.Geom;
using NormeTo;
using TalvoVan.Topo;

namespace NormeTo.MachiningEquipmentUtils;

public static class EquipmentWiring
{
    public static void Rewire(IMachiningEquipment equipment, List<Branch> attachments)
    {
        if (equipment == null)
        {
            throw new ArgumentNullException(nameof(equipment));
        }

        if (attachments == null)
        {
            throw new ArgumentNullException(nameof(attachments));
        }

        foreach (var attachment in attachments)
        {
            // Existing branches are detached before the list is cleared, so no old link is left
            // attached after its Branch is dropped from the list.
            attachment.Detach();
        }

        attachments.Clear();

        var chain = equipment.GetMachiningChain();

        var fixture = equipment.Fixture;
        var workpiece = equipment.Workpiece;
        var tool = equipment.MachiningTool;

        // A null chain or mount leaves these anchors null, so every link to the table or tool
        // mount is skipped and at most the fixture-to-workpiece branch is added.
        var toolTableAnchor = chain?.GetTableMount()?.GetAnchor();
        var toolAnchor = chain?.GetToolMount()?.GetAnchor();

        // With a fixture, the table carries the fixture through TableToComp and the workpiece
        // hangs off the fixture. Without one, the workpiece attaches straight to the table with
        // the same TableToComp transform.
        if (fixture != null)
        {
            AppendIfReady(attachments, toolTableAnchor, fixture.TableMount, equipment.TableToComp);
            AppendIfReady(attachments, fixture.WorkpieceMount, workpiece?.FixtureMount);
        }
        else
        {
            AppendIfReady(attachments, toolTableAnchor, workpiece?.FixtureMount, equipment.TableToComp);
        }

        AppendIfReady(attachments, toolAnchor, tool?.GetFletchMount()?.GetAnchor());
    }

    /// <summary>
    /// Both overloads add nothing when either anchor is null; this one passes the transformer to
    /// Branch.Attach, and the other omits it.
    /// </summary>
    private static void AppendIfReady(
        List<Branch> attachments,
        Anchor parentNode,
        Anchor childNode,
        ITransformer componentTrans)
    {
        if (parentNode == null || childNode == null)
        {
            return;
        }

        attachments.Add(Branch.Attach(parentNode, childNode, componentTrans));
    }

    private static void AppendIfReady(
        List<Branch> attachments,
        Anchor parentNode,
        Anchor childNode)
    {
        if (parentNode == null || childNode == null)
        {
            return;
        }

        attachments.Add(Branch.Attach(parentNode, childNode));
    }
}
