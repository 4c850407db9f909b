using System;
using System.Collections.Generic;

namespace MelneTia.Components.AuditoryHardware.Palio
{
    /// <summary>Whether a processor feature is on.</summary>
    public enum ProcessorFeature
    {
        Disabled = 0,
        Enabled = 1
    }

    /// <summary>The features of one family of processors.</summary>
    [Serializable]
    public abstract class ProcessorFeatures
    {
        public abstract bool AppliesTo(ProcessorType processorType);

        internal ProcessorFeatures Copy()
        {
            return (ProcessorFeatures)MemberwiseClone();
        }
    }

    /// <summary>The LED features of Naida-based (Pantera-like) processors; bits 0 to 5 of the BattBuzzer word.</summary>
    [Serializable]
    public class NaidaBaseProcessorFeatures : ProcessorFeatures
    {
        public ProcessorFeature UnlockedLED { get; set; }

        public ProcessorFeature UnassociatedImplantLED { get; set; }

        public ProcessorFeature LowBatteryLED { get; set; }

        public ProcessorFeature SleepModeLED { get; set; }

        public ProcessorFeature SystemErrorLED { get; set; }

        public ProcessorFeature AgcInCompressionLED { get; set; }

        public override bool AppliesTo(ProcessorType processorType)
        {
            return ProcessorInfo.IsPanteraLike(processorType);
        }
    }

    /// <summary>
    /// The processor features of a fitting, one set per processor family. <see cref="Get"/> returns a copy;
    /// changes take effect when the copy is given back to <see cref="Set"/>.
    /// </summary>
    [Serializable]
    public class ProcessorFeaturesSet
    {
        private readonly List<ProcessorFeatures> features = new List<ProcessorFeatures>
        {
            new NaidaBaseProcessorFeatures()
        };

        public ProcessorFeatures Get(ProcessorType processorType)
        {
            ProcessorFeatures found = features.Find(f => f.AppliesTo(processorType));
            if (found == null)
            {
                throw new NotSupportedException("No processor features for " + processorType + ".");
            }
            return found.Copy();
        }

        public void Set(ProcessorFeatures processorFeatures)
        {
            if (processorFeatures == null)
            {
                throw new ArgumentNullException("processorFeatures");
            }
            int index = features.FindIndex(f => f.GetType() == processorFeatures.GetType());
            if (index < 0)
            {
                features.Add(processorFeatures.Copy());
            }
            else
            {
                features[index] = processorFeatures.Copy();
            }
        }
    }
}
