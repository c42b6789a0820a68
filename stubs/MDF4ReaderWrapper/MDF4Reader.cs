// PLACEHOLDER (to be replaced by the real stand-in for the MDF4Reader COM server).
using System;

namespace MDF4ReaderWrapper
{
    public class MDF4Reader
    {
        public void OpenMDF4(string fileName) { throw new NotImplementedException(); }
        public string get_Comment(int block, int index) { throw new NotImplementedException(); }
        public void GetGroupName(out string name, int index) { throw new NotImplementedException(); }
        public void LoadGroup(int index) { throw new NotImplementedException(); }
        public void LoadTimeSignal(out string name) { throw new NotImplementedException(); }
        public void GetTimeSignal(out string unit, out int monotony, out double rMin, out double rMax, out double raster, out int isVirtual) { throw new NotImplementedException(); }
        public void TimeToIndex(double time, int start, out int index) { throw new NotImplementedException(); }
        public void LoadSignal(out string name, int index) { throw new NotImplementedException(); }
        public void GetSignal(out string display, out string alias, out string unit, out string comment, out int isDiscrete) { throw new NotImplementedException(); }
        public void GetSignalDetail(out int dataType, out int firstBit, out int bits, out double factor, out double offset, out double rawMin, out double rawMax, out int hasNoValues, out int invalidPos) { throw new NotImplementedException(); }
        public int Version => 0;
        public int NGroups => 0;
        public int time_flags => 0;
        public int tz_offset_min => 0;
        public int dst_offset_min => 0;
        public long NanoTimeUTC => 0;
        public long FileTime => 0;
        public double TimeFraction => 0;
        public double FirstTimestamp => 0;
        public double LastTimestamp => 0;
        public ulong NSamples64 => 0;
        public int RecordSize => 0;
        public int NSignals => 0;
    }
}
