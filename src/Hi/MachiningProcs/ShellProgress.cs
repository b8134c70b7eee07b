/*
 * Stores every reported message in a synchronized list and raises MessageAdded with the index the
 * message landed at, or Cleared once the list has been emptied.
 */
using Hi.Common.Collections;
using Hi.Common.Messages;

namespace Hi.MachiningProcs;

public class ShellProgress: System.IProgress<IMessage>
{
	private readonly SynList<IMessage> messages=new(8);

	public SynList<IMessage> Messages{get{return this.messages;}}

	public event System.Action<int, IMessage>? MessageAdded;

	public event System.Action? Cleared;

	public void Report(IMessage value)
	{
		int idx=this.Messages.AddAndGetIndex(value);
		this.MessageAdded?.Invoke(idx, value);
	}

	public void Clear()
	{
		this.Messages.Clear();
		this.Cleared?.Invoke();
	}
}
