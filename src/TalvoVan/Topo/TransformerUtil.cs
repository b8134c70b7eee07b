/*
 * Registers the transformer types with an XFactory, which defaults to XFactory.Default, and reads
 * or writes the steps of regular dynamic transformers in bulk. NaN marks a null slot on read, and
 * SetSteps skips any slot holding NaN, so a read followed by a write leaves null entries
 * unchanged.
 */
namespace TalvoVan.Topo {
	public static class TransformerUtil {
		public static void Reg(Hi.Common.XmlUtils.XFactory factory = null) {
			factory ??= Hi.Common.XmlUtils.XFactory.Default;
			NoTransform.Reg(factory);
			StaticTranslation.Reg(factory);
			StaticRotation.Reg(factory);
			StaticFreeform.Reg(factory);
			DynamicTranslation.Reg(factory);
			DynamicRotation.Reg(factory);
			DynamicFreeform.Reg(factory);
			StackTransformer.Reg(factory);
			GeneralTransform.Reg(factory);
		}

		public static double[] GetSteps(IDynamicRegular[] dynamics) {
			double[] steps = new double[dynamics.Length];
			for (int i = 0; i < dynamics.Length; i++) { steps[i] = dynamics[i] == null ? double.NaN : dynamics[i].Step; }
			return steps;
		}

		public static void SetSteps(IDynamicRegular[] dynamics, double[] steps) {
			for (int i = 0; i < dynamics.Length; i++) {
				if (dynamics[i] != null && !double.IsNaN(steps[i])) { dynamics[i].Step = steps[i]; }
			}
		}
	}
}
