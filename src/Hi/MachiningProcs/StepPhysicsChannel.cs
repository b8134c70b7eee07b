namespace Hi.MachiningProcs
{
	public enum StepPhysicsChannel : byte
	{
		MaxForceX_N,
		MaxForceY_N,
		MaxForceZ_N,
		DeltaTipDeflectionX_mm,
		DeltaTipDeflectionY_mm,
		DeltaTipDeflectionZ_mm,
		StressRatio,
		MaxAxialTorque_Nm,
		AxialPowerTakenByWorkpiece_W,
		CuttingForceHeightFromToolTip_mm,
		StressCriticalHeight_mm,
		StressCriticalZone,
		StressOnsetHeight_mm,
		StressOnsetZone,
		SpindleTemperature_K,
		FluteTemperatureUnderCoating_K,
		SpindleSpeedMeanRatioUnderLoad,
		SpindleForceSpeedRatio
	}
}
