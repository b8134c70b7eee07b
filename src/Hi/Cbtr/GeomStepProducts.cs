namespace Hi.Cbtr;

/// <summary>The native products of a step's geometry stage: the engagement handle the force stage reads, freed by its deleter.</summary>
internal sealed class GeomStepProducts(IntPtr engagementHandle, Action<IntPtr> delete) : IDisposable
{
	public IntPtr EngagementHandle { get; private set; } = engagementHandle;

	public void Dispose()
	{
		if (EngagementHandle != IntPtr.Zero)
			delete?.Invoke(EngagementHandle);
		EngagementHandle = IntPtr.Zero;
	}
}
