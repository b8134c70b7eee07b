/*
 * Keeps carriers in a list slot given by each carrier's SentenceIndex, so a lookup by that index
 * returns the carrier stored there last; one lock guards all list access.
 */
using Hi.NcParsers;

namespace App.Selection;

sealed class SentenceStore
{
	private readonly object syncLock=new();
	private readonly System.Collections.Generic.List<ISentenceCarrier?> carriers=new();
	internal object SyncRoot=>this.syncLock;
	public int Count{get{lock(this.syncLock)return carriers.Count;}}

	public void Store(ISentenceCarrier? carrier)
	{
		if(carrier==null)
			return;
		lock(this.syncLock)
		{
			int idx=carrier.SentenceIndex;
			if(idx<0)
				return;
			// Pads gaps with null: storing index 3 into an empty list makes four slots, and TryGet
			// reports false for slots 0 to 2.
			while(carriers.Count<=idx)
				carriers.Add(null);
			carriers[idx]=carrier;
		}
	}

	public bool TryGet(int sentenceIndex, out ISentenceCarrier? carrier)
	{
		lock(this.syncLock)
			carrier=sentenceIndex>=0&&sentenceIndex<carriers.Count
				?carriers[sentenceIndex]
				:null;
		return carrier!=null;
	}

	public bool TryGetSnapshot(int sentenceIndex, out SentenceSnapshot? snap)
	{
		if (!TryGet (sentenceIndex, out var carrier))
		{
			snap=null;
			return false;
		}
		snap = SentenceSnapshot.Of(carrier);
		return snap != null;
	}

	public void Clear()
	{lock(this.syncLock)this.carriers.Clear();}
}
