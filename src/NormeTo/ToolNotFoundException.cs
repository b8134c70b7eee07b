/*
 * Exception that carries, alongside its message, the id of a tool that could not be found; ToolId
 * can still be changed after construction.
 */
using System;
using System.Collections.Concurrent;
using Hi.Cbtr;
using Hi.Collision;
using Hi.Geom;
using NormeTo.MachiningEquipmentUtils;
using TalvoVan.Topo;
using TalvoVan;
using TalvoVan.Kinematics;
using Hi.Physics;
using Hi.NcMech.Tools;

namespace NormeTo
{
    public class ToolNotFoundException : Exception
    {
        private int _toolId;

        public int ToolId
        {
            get => _toolId;
            set => _toolId = value;
        }

        public ToolNotFoundException(int toolId, string msg)
            : base(msg)
        {
            ToolId = toolId;
        }
    }
}
