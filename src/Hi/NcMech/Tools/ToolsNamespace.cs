// Files import this namespace without using a type of it yet (App.Selection.MachiningNative among them).
namespace Hi.NcMech.Tools { }
