/*
 * Pairs a sample position, made of a step index and a local division index, with a SampleFlag;
 * both index properties delegate to the held SampleInstance.
 */
namespace Hi.MillingForces.Fittings
{
    public class SampleCategory
    {
        public SampleCategory()
        {
            SampleInstance = new SampleInstance();
        }

        public SampleCategory(int stepIndex,int localDivisionIndex, SampleFlag sampleDataEnum)
        {
            SampleInstance = new SampleInstance(stepIndex, localDivisionIndex);
            SampleDataEnum = sampleDataEnum;
        }

        /// <summary>
        /// Reads and writes go to SampleInstance, so any other holder of that instance sees the
        /// change, and a null instance makes access throw.
        /// </summary>
        public int StepIndex
        {
            get => SampleInstance.StepIndex;
            set => SampleInstance.StepIndex = value;
        }

        public int LocalDivisionIndex
        {
            get => SampleInstance.LocalDivisionIndex;
            set => SampleInstance.LocalDivisionIndex = value;
        }


        public SampleInstance SampleInstance { get; set; }
        public SampleFlag SampleDataEnum { get; set; }

        public override string ToString()
        {
            return $"(StepIndex,LocalDivisionIndex,SampleDataEnum):({StepIndex},{LocalDivisionIndex},{SampleDataEnum})";
        }
    }
}
