/*
 * Carries generic-structure traffic between the structure classes and the DSP program.
 * WriteGenericStructure and ReadGenericStructure wrap the SET and GET user commands, check the
 * result code and throw on failure. The single-setting methods each build a small structure, set
 * one value and write it unforced. Writes can also be mirrored to a text log.
 */
using System;
using System.IO;
using MelneTia.Components.AuditoryHardware.Advanced;
using MelneTia.Components.AuditoryHardware.NP;
using MelneTia.Components.Core;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// A driver whose DSP program is configured through generic structures.
    /// </summary>
    public abstract partial class GenericStructureDriver : DspDriverBase
    {
        private static readonly Version SoundWave22 = new Version(2, 2);

        protected GenericStructureDriver(DriverInfo driverInfo, InvokeQueueThread driverThread)
            : base(driverInfo, driverThread)
        {
        }

        /// <summary>Whether each structure write is also logged to <see cref="SpiLogFileName"/>.</summary>
        public bool IsSpiLoggingEnabled { get; set; }

        protected virtual string SpiLogFileName
        {
            get { return "SpiLog.txt"; }
        }

        /// <summary>Whether structures are being captured for use without a processor.</summary>
        public bool IsDisconnectedStructureCaptureEnabled { get; set; }

        /// <summary>Whether the loaded DSP program has the structures added in SoundWave 2.2.</summary>
        public bool SupportsStructuresAfterSoundWave22()
        {
            // With no program loaded this returns false. Otherwise version 2.2 and any later one,
            // such as 2.2.1 or 3.0, pass, and 2.1.9 does not.
            return ProgramInfo != null && ProgramInfo.Version >= SoundWave22;
        }

        #region Structure access

        internal void WriteGenericStructure(GenericStructureType type, int index, int offset, short[] values)
        {
            // The command's arguments are the type, index and start offset followed by the words,
            // so a three-word write becomes six arguments.
            var arguments = new short[values.Length + 3];
            arguments[0] = (short)type;
            arguments[1] = (short)index;
            arguments[2] = (short)offset;
            values.CopyTo(arguments, 3);
            // Logged before sending, so failed writes are logged too; a line reads like
            // MapRecord[3]+1: 5 7 0.
            AppendToSpiLog(string.Format("{0}[{1}]+{2}: {3}{4}", type, index, offset, string.Join(" ", values), Environment.NewLine));
            UserCommandResponse response = SendUserCommand(DspOpCode.SET_GENERIC_STRUCTURE, arguments);
            if (response.ResultCode != DspProgramReturnCode.Success)
            {
                throw new DriverException(string.Format("Writing {0}[{1}] failed: {2}", type, index, response.ResultCode));
            }
        }

        /// <summary>Appends <paramref name="text"/> to the SPI log when SPI logging is enabled.</summary>
        internal void AppendToSpiLog(string text)
        {
            if (IsSpiLoggingEnabled)
            {
                // File.AppendAllText creates the file when it is missing; a relative name resolves
                // against the process's current directory.
                File.AppendAllText(SpiLogFileName, text);
            }
        }

        internal short[] ReadGenericStructure(GenericStructureType type, int index, int offset, int count)
        {
            UserCommandResponse response = SendUserCommand(DspOpCode.GET_GENERIC_STRUCTURE, new short[] { (short)type, (short)index, (short)offset, (short)count });
            // A reply of the wrong length counts as a failure even when the result code reports
            // success.
            if (response.ResultCode != DspProgramReturnCode.Success || response.ReturnData.Length != count)
            {
                throw new AuditoryHardwareException(string.Format("Reading {0}[{1}] failed: {2}", type, index, response.ResultCode));
            }
            return response.ReturnData;
        }

        public void SetGenericStructureField(GenericStructureType type, bool wait, short offset, short value)
        {
            SetGenericStructureFields(type, wait, offset, new short[] { value });
        }

        public void SetGenericStructureFields(GenericStructureType type, bool wait, short offset, short[] values)
        {
            // These accessors always address index 0 of the type.
            WriteGenericStructure(type, 0, offset, values);
        }

        public short GetGenericStructureField(GenericStructureType type, short offset)
        {
            return GetGenericStructureFields(type, offset, 1)[0];
        }

        public short[] GetGenericStructureFields(GenericStructureType type, short offset, short count)
        {
            return ReadGenericStructure(type, 0, offset, count);
        }

        #endregion

        #region Single settings

        public void SetMapParams(int channel, MapParamsStructure mapParams, int count)
        {
            // Sends the same six words to each of count consecutive indices, one command each.
            // Channel 2 with count 3 writes MapParams 2, 3 and 4; a count of 0 writes nothing.
            for (int i = channel; i < channel + count; i++)
            {
                WriteGenericStructure(GenericStructureType.MapParams, i, 0, mapParams.Data);
            }
        }

        public void SetEnableRFOptFlag(bool enable)
        {
            // A fresh structure is made for each call and written unforced, so the call sends the
            // words this new object counts as changed rather than forcing every word.
            new RFOptimizationStructure(this) { EnableRFOptFlag = (short)(enable ? RFOptType.DefaultRFOpt : RFOptType.Off) }.Write(false);
        }

        public void SetUpdateInterval(int updateInterval)
        {
            // Each of these setters writes through its own new structure, so one call does not
            // carry values set by another.
            new CommonStructure(this) { UpdateInterval = (short)updateInterval }.Write(false);
        }

        public void SetStimType(StimType stimType)
        {
            // Goes straight to index 0 of BackTelParams at the StimType offset, without a
            // structure object.
            SetGenericStructureField(GenericStructureType.BackTelParams, true, BackTelParameters.StimType, (short)stimType);
        }

        public void SetDACRange(int dacRange)
        {
            new CommonStructure(this) { DACrange = (short)dacRange }.Write(false);
        }

        public void SetDACDischarge(int dacDischarge)
        {
            new CommonStructure(this) { DACdischCtrl = (short)dacDischarge }.Write(false);
        }

        public void SetStimPeriod(int stimPeriod)
        {
            new CommonStructure(this) { StimPeriod = (short)stimPeriod }.Write(false);
        }

        public void SetStimLimit(int stimLimit)
        {
            new CommonStructure(this) { StimLimit = (short)stimLimit }.Write(false);
        }

        #endregion
    }
}
