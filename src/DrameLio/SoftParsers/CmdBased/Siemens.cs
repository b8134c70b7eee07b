/*
 * Holds a nullable list of flag strings; it is null until a caller assigns a list.
 */
using DrameLio;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace DrameLio.SoftParsers.CmdBased;

public class Siemens
{
    List<string>? flags;
    public List<string>? Flags { get => flags; set => flags = value; }
}
