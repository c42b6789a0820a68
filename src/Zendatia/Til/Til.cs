/*
 * Wraps a native library that opens a measurement file and exposes its contents as a tree of
 * tagged properties, and copies that tree into managed objects. Load creates the native object and
 * gives it the file name. It then walks the measurement variables, the groups with their signals,
 * and the views, whose items point back into those groups. Every read goes through TilMethods,
 * which turns a zero handle or a failed native call into a default value, so absent properties
 * yield defaults rather than exceptions. Sample data stays behind native iterators, or
 * Raw.GetValues decodes it from a byte image the caller supplies. The native object lives until
 * Clear, Dispose or the finalizer destroys it.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Globalization;

namespace Zendatia.Til
{
    /// <summary>
    /// Owns one native object handle in obj; the public properties are filled by Load and reset by
    /// Clear.
    /// </summary>
    public class Til : IDisposable
    {
        #region Subclasses

        /// <summary>
        /// One group of signals that share a sample count, a sample rate and timing information,
        /// read once in the constructor from a native group property.
        /// </summary>
        public class Group
        {
            public readonly string Name;
            public readonly string Comment;
            public readonly VariableDictionary Variables;
            /// <summary>
            /// Passed to every Signal of this group as the item count for its iterators.
            /// </summary>
            public readonly UInt64 SampleCount;
            public readonly double SampleRate;
            public readonly Time Time;
            public readonly Signal[] Signals;

            /// <summary>
            /// Reads the common block (name, comment, variables) first, then counts and timing,
            /// then the signals. SampleCount must be assigned before the signal loop, because each
            /// Signal constructor reads group.SampleCount through the reference passed as this.
            /// </summary>
            public Group(IntPtr group)
            {
                IntPtr comm = TilMethods.GetProperty(group, Tag.DataMeasGroupComm);
                Name = TilMethods.GetString(TilMethods.GetProperty(comm, Tag.DataMeasGroupCommName));
                Comment = TilMethods.GetString(TilMethods.GetProperty(comm, Tag.DataMeasGroupCommComment));
                Variables = new VariableDictionary(TilMethods.GetProperty(comm, Tag.DataMeasGroupCommVariable));
                SampleCount = TilMethods.GetULong(TilMethods.GetProperty(group, Tag.DataMeasGroupSamplecount));
                SampleRate = TilMethods.GetDouble(TilMethods.GetProperty(group, Tag.DataMeasGroupSamplerate));
                IntPtr info = TilMethods.GetProperty(group, Tag.DataMeasGroupInfo);
                Time = new Time(TilMethods.GetProperty(info, Tag.DataMeasGroupInfoTime));
                IntPtr signals = TilMethods.GetProperty(group, Tag.DataMeasGroupSignal);
                // A zero vector handle gives size 0, so a group without a signal vector ends up
                // with an empty array rather than null.
                Signals = new Signal[TilMethods.GetVectorSize(signals)];
                for (UInt32 s = 0; s < Signals.Length; s++)
                    Signals[s] = new Signal(TilMethods.GetVectorItem(signals, s), this);
            }
        }

        /// <summary>
        /// Key/value variables from a native variable vector, kept sorted by key; values are boxed
        /// as either double or string.
        /// </summary>
        public class VariableDictionary : SortedDictionary<string, object>
        {
            public VariableDictionary(IntPtr variables)
            {
                // GetVectorSize returns 0 for a zero handle, so the loop simply does not run when
                // the property is absent.
                UInt32 c = TilMethods.GetVectorSize(variables);
                for (UInt32 i = 0; i < c; i++)
                {
                    IntPtr item = TilMethods.GetVectorItem(variables, i);
                    string key = TilMethods.GetString(TilMethods.GetProperty(item, Tag.DataCommVariableKey));
                    // When the vector holds the same key more than once, the first occurrence is
                    // kept and later ones are ignored, which also keeps Add from throwing on a
                    // duplicate key.
                    if (!ContainsKey(key))
                    {
                        IntPtr value = TilMethods.GetProperty(item, Tag.DataCommVariableValue);
                        PropertyType type = TilMethods.GetType(value);
                        // Only floating-point and string values are stored; any other property
                        // type, including integers, leaves the key out of the dictionary entirely.
                        if (type == PropertyType.Float64 || type == PropertyType.Float80)
                            Add(key, TilMethods.GetDouble(value));
                        else if (type == PropertyType.AnsiString || type == PropertyType.WideString)
                            Add(key, TilMethods.GetString(value));
                    }
                }
            }
        }

        /// <summary>
        /// Timing for a group: three timestamps plus a list of sections that each mark where a
        /// stretch of samples starts in time.
        /// </summary>
        public struct Time
        {
            public readonly Timestamp DeviceSetup;
            public readonly Timestamp Start;
            public readonly Timestamp DeviceReadOut;
            public readonly Section[] Sections;

            public Time(IntPtr time)
            {
                // GetTime64 returns 0 for a missing property, and Timestamp treats 0 as
                // unavailable, so absent times end up with IsAvailable false.
                DeviceSetup = new Timestamp(TilMethods.GetTime64(TilMethods.GetProperty(time, Tag.DataMeasGroupInfoTimeHwsetup)));
                Start = new Timestamp(TilMethods.GetTime64(TilMethods.GetProperty(time, Tag.DataMeasGroupInfoTimeStart)));
                DeviceReadOut = new Timestamp(TilMethods.GetTime64(TilMethods.GetProperty(time, Tag.DataMeasGroupInfoTimeHwreadout)));
                IntPtr sections = TilMethods.GetProperty(time, Tag.DataMeasGroupInfoTimeSection);
                Sections = new Section[TilMethods.GetVectorSize(sections)];
                for (UInt32 s = 0; s < Sections.Length; s++)
                    Sections[s] = new Section(TilMethods.GetVectorItem(sections, s));
            }
        }

        /// <summary>
        /// One timing section: the sample index at which it begins and the time of that sample.
        /// </summary>
        public struct Section
        {
            public readonly UInt64 SampleOffset;
            public readonly Timestamp Start;

            public Section(IntPtr section)
            {
                SampleOffset = TilMethods.GetULong(TilMethods.GetProperty(section, Tag.DataMeasGroupInfoTimeSectionSampleindex));
                Start = new Timestamp(TilMethods.GetTime64(TilMethods.GetProperty(section, Tag.DataMeasGroupInfoTimeSectionStart)));
            }
        }

        /// <summary>
        /// A single signal in a group, holding its descriptive data, raw storage description, view
        /// limits, markers, a scaled-value iterator and a back reference to its group.
        /// </summary>
        public class Signal
        {
            public readonly string Name;
            public readonly string Comment;
            public readonly VariableDictionary Variables;
            public readonly string Unit;
            public readonly Attributes Attributes;
            public readonly ViewDefaults ViewDefaults;
            public readonly Marker[] Markers;
            public readonly Raw Raw;
            public readonly Iterator Iterator;
            public readonly Group Group;

            /// <summary>
            /// The group must already have its SampleCount set, since both Raw and Iterator take it
            /// as their item count.
            /// </summary>
            public Signal(IntPtr signal, Group group)
            {
                IntPtr comm = TilMethods.GetProperty(signal, Tag.DataMeasGroupSignalComm);
                Name = TilMethods.GetString(TilMethods.GetProperty(comm, Tag.DataMeasGroupSignalCommName));
                Comment = TilMethods.GetString(TilMethods.GetProperty(comm, Tag.DataMeasGroupSignalCommComment));
                Variables = new VariableDictionary(TilMethods.GetProperty(comm, Tag.DataMeasGroupSignalCommVariable));
                Unit = TilMethods.GetString(TilMethods.GetProperty(signal, Tag.DataMeasGroupSignalUnit));
                IntPtr data = TilMethods.GetProperty(signal, Tag.DataMeasGroupSignalData);
                // The raw block describes how the stored samples are encoded; its own iterator and
                // storage are read inside Raw.
                Raw = new Raw(TilMethods.GetProperty(data, Tag.DataMeasGroupSignalDataRaw), group.SampleCount);
                Attributes = new Attributes(TilMethods.GetProperty(data, Tag.DataMeasGroupSignalDataFlags));
                ViewDefaults = new ViewDefaults(TilMethods.GetProperty(signal, Tag.DataMeasGroupSignalView));
                // This iterator is always given LeFloat64 as its data type and the group's sample
                // count, independent of the raw encoding recorded in Raw.DataType.
                Iterator = new Iterator(TilMethods.GetProperty(data, Tag.DataMeasGroupSignalDataIterator), DataType.LeFloat64, group.SampleCount);
                IntPtr markers = TilMethods.GetProperty(signal, Tag.DataMeasGroupSignalMarker);
                Markers = new Marker[TilMethods.GetVectorSize(markers)];
                for (UInt32 m = 0; m < Markers.Length; m++)
                    Markers[m] = new Marker(TilMethods.GetVectorItem(markers, m));
                Group = group;
            }
        }

        /// <summary>
        /// Signal data flags; only the quantized flag is read.
        /// </summary>
        public struct Attributes
        {
            public readonly bool Quantized;

            public Attributes(IntPtr attributes)
            {
                // Any nonzero value counts as true; a missing property reads as 0 and therefore
                // false.
                Quantized = (TilMethods.GetUInt(TilMethods.GetProperty(attributes, Tag.DataMeasGroupSignalDataFlagsQuantized)) != 0);
            }
        }

        /// <summary>
        /// Default display range for the signal; both limits read as 0 when absent.
        /// </summary>
        public struct ViewDefaults
        {
            public readonly double Min;
            public readonly double Max;

            public ViewDefaults(IntPtr view)
            {
                Min = TilMethods.GetDouble(TilMethods.GetProperty(view, Tag.DataMeasGroupSignalViewMin));
                Max = TilMethods.GetDouble(TilMethods.GetProperty(view, Tag.DataMeasGroupSignalViewMax));
            }
        }

        /// <summary>
        /// A named marker on a signal. Fields whose property is absent get sentinel values that the
        /// Is...Valid properties test.
        /// </summary>
        public struct Marker
        {
            public readonly string Name;
            public readonly Int64 SampleIndex;
            public readonly bool VisibleAttribute;
            public readonly UInt32 Type;
            public readonly string Text;
            public readonly int TextAngle;
            public readonly int TextDistance;

            /// <summary>
            /// SampleIndex is read with a default of -1, so a marker without a sample index reports
            /// false here.
            /// </summary>
            public bool IsSampleIndexValid { get { return (SampleIndex >= 0); } }
            /// <summary>
            /// A marker is shown only if its visible flag is set and it also points at a real
            /// sample.
            /// </summary>
            public bool IsVisible { get { return (VisibleAttribute && IsSampleIndexValid); } }
            /// <summary>
            /// TextAngle and TextDistance default to -1 when absent, which these checks turn into
            /// false.
            /// </summary>
            public bool IsTextAngleValid  { get { return (TextAngle >= 0); } }
            public bool IsTextDistanceValid { get { return (TextDistance >= 0); } }

            public Marker(IntPtr marker)
            {
                Name = TilMethods.GetString(TilMethods.GetProperty(marker, Tag.DataMeasGroupSignalMarkerName));
                // The default of -1 is what lets IsSampleIndexValid tell a missing index apart
                // from index 0.
                SampleIndex = TilMethods.GetLong(TilMethods.GetProperty(marker, Tag.DataMeasGroupSignalMarkerSampleindex), -1);
                VisibleAttribute = (TilMethods.GetUInt(TilMethods.GetProperty(marker, Tag.DataMeasGroupSignalMarkerVisible)) != 0);
                Type = TilMethods.GetUInt(TilMethods.GetProperty(marker, Tag.DataMeasGroupSignalMarkerType));
                Text = TilMethods.GetString(TilMethods.GetProperty(marker, Tag.DataMeasGroupSignalMarkerText));
                // GetInt truncates the native 64-bit read to 32 bits before storing.
                TextAngle = TilMethods.GetInt(TilMethods.GetProperty(marker, Tag.DataMeasGroupSignalMarkerTextangle), -1);
                TextDistance = TilMethods.GetInt(TilMethods.GetProperty(marker, Tag.DataMeasGroupSignalMarkerTextdistance), -1);
            }
        }

        /// <summary>
        /// Encoding codes for raw sample values, cast straight from the native raw type property;
        /// only some of them have a decoding branch in Raw.GetValues.
        /// </summary>
        public enum DataType
        {
            Unknown = 0,
            SampleNumber = 1,
            LeUInt8 = 2,
            LeInt8 = 3,
            LeUInt16 = 4,
            LeInt16 = 5,
            LeUInt32 = 6,
            LeInt32 = 7,
            LeUInt64 = 8,
            LeInt64 = 9,
            LeFloat32 = 32,
            LeFloat64 = 33,
            RsvdLeFloat80 = 34,
            RsvdBeUInt8 = 16,
            RsvdBeInt8 = 17,
            RsvdBeUInt16 = 18,
            RsvdBeInt16 = 19,
            RsvdBeUInt32 = 20,
            RsvdBeInt32 = 21,
            RsvdBeUInt64 = 22,
            RsvdBeInt64 = 23,
            RsvdBeFloat32 = 48,
            RsvdBeFloat64 = 49,
            RsvdBeFloat80 = 50,
            RsvdChar8 = 64,
            RsvdChar16 = 65,
            RsvdTime64 = 80
        }

        /// <summary>
        /// Describes how a signal's samples are stored: encoding, linear scaling, file location and
        /// layout, and an iterator over the raw items.
        /// </summary>
        public struct Raw
        {
            public readonly DataType DataType;
            public readonly double Factor;
            public readonly double Offset;
            public readonly Storage Storage;
            public readonly Iterator Iterator;

            public Raw(IntPtr raw, UInt64 sampleCount)
            {
                DataType = (DataType)TilMethods.GetUInt(TilMethods.GetProperty(raw, Tag.DataMeasGroupSignalDataRawType));
                // Factor defaults to 1.0 and Offset to 0, so a raw block without scaling yields
                // the stored value unchanged.
                Factor = TilMethods.GetDouble(TilMethods.GetProperty(raw, Tag.DataMeasGroupSignalDataRawFactor), 1.0);
                Offset = TilMethods.GetDouble(TilMethods.GetProperty(raw, Tag.DataMeasGroupSignalDataRawOffset));
                Storage = new Storage(TilMethods.GetProperty(raw, Tag.DataMeasGroupSignalDataRawFile));
                // SampleNumber signals have no stored data, so they get an iterator with a zero
                // handle; IsAvailable is then false and ItemSize is 0.
                Iterator = (DataType == DataType.SampleNumber ? new Iterator(IntPtr.Zero, DataType, sampleCount) :
                    new Iterator(TilMethods.GetProperty(raw, Tag.DataMeasGroupSignalDataRawIterator), DataType, sampleCount));
            }

            /// <summary>
            /// Decodes values.Length samples from a caller-supplied byte image into scaled doubles,
            /// each computed as Factor * raw + Offset. Both arrays must be non-null; the method
            /// reads no file itself. It returns true even when DataType has no matching case, in
            /// which case values is left untouched.
            /// </summary>
            public bool GetValues(ref byte[] image, ref double[] values)
            {
                if (image == null || values == null) return false;
                switch (DataType)
                {
                    // No bytes are read here: each value is the scaled sample index, so with
                    // Factor 0.5 and Offset 10, value 4 becomes 12.
                    case DataType.SampleNumber:

                        for (UInt32 v = 0; v < values.Length; v++)
                            values[v] = Factor * v + Offset;
                        break;
                    case DataType.LeInt8:
                    case DataType.RsvdBeInt8:

                        // The stride is the element size plus Storage.Gap bytes. Sample v starts
                        // at Storage.Offset + v * stride, so the image must hold at least Offset +
                        // (values.Length - 1) * stride + element size bytes, or the indexing
                        // throws.
                        UInt32 gap = Storage.Gap + 1;
                        for (UInt32 v = 0; v < values.Length; v++)
                            values[v] = Factor * (sbyte)image[Storage.Offset + v * gap] + Offset;
                        break;
                    case DataType.LeUInt8:
                    case DataType.RsvdBeUInt8:

                        gap = Storage.Gap + 1;
                        for (UInt32 v = 0; v < values.Length; v++)
                            values[v] = Factor * image[Storage.Offset + v * gap] + Offset;
                        break;
                    case DataType.LeInt16:

                        // Example: Gap 6 and Offset 100 give a stride of 8, so sample 3 is read
                        // from bytes 124 and 125.
                        gap = Storage.Gap + 2;
                        for (UInt32 v = 0; v < values.Length; v++)
                            values[v] = Factor * BitConverter.ToInt16(image, (int)(Storage.Offset + v * gap)) + Offset;
                        break;
                    case DataType.LeUInt16:

                        gap = Storage.Gap + 2;
                        for (UInt32 v = 0; v < values.Length; v++)
                            values[v] = Factor * BitConverter.ToUInt16(image, (int)(Storage.Offset + v * gap)) + Offset;
                        break;
                    case DataType.LeInt32:

                        // Four-byte integers use a stride of 4 + Gap; the unsigned branch below
                        // does the same with ToUInt32.
                        gap = Storage.Gap + 4;
                        for (UInt32 v = 0; v < values.Length; v++)
                            values[v] = Factor * BitConverter.ToInt32(image, (int)(Storage.Offset + v * gap)) + Offset;
                        break;
                    case DataType.LeUInt32:

                        gap = Storage.Gap + 4;
                        for (UInt32 v = 0; v < values.Length; v++)
                            values[v] = Factor * BitConverter.ToUInt32(image, (int)(Storage.Offset + v * gap)) + Offset;
                        break;
                    case DataType.LeInt64:

                        // Eight-byte integers are converted to double before scaling, so values
                        // beyond 2^53 in magnitude lose precision.
                        gap = Storage.Gap + 8;
                        for (UInt32 v = 0; v < values.Length; v++)
                            values[v] = Factor * BitConverter.ToInt64(image, (int)(Storage.Offset + v * gap)) + Offset;
                        break;
                    case DataType.LeUInt64:

                        gap = Storage.Gap + 8;
                        for (UInt32 v = 0; v < values.Length; v++)
                            values[v] = Factor * BitConverter.ToUInt64(image, (int)(Storage.Offset + v * gap)) + Offset;
                        break;
                    case DataType.LeFloat32:

                        // Float32 samples are widened to double before the Factor and Offset are
                        // applied.
                        gap = Storage.Gap + 4;
                        for (UInt32 v = 0; v < values.Length; v++)
                            values[v] = Factor * BitConverter.ToSingle(image, (int)(Storage.Offset + v * gap)) + Offset;
                        break;
                    case DataType.LeFloat64:

                        gap = Storage.Gap + 8;
                        for (UInt32 v = 0; v < values.Length; v++)
                            values[v] = Factor * BitConverter.ToDouble(image, (int)(Storage.Offset + v * gap)) + Offset;
                        break;
                }

                // Reached for every DataType, including those with no case above, so true does not
                // mean that any value was written.
                return true;
            }
        }

        /// <summary>
        /// Location of a signal's raw data in a file: file name, byte offset of the first sample,
        /// data size and the extra bytes between samples.
        /// </summary>
        public struct Storage
        {
            public readonly string FileName;
            public readonly UInt64 Offset;
            public readonly UInt32 DataSize;
            /// <summary>
            /// Bytes skipped after each sample; GetValues adds it to the element size to form the
            /// stride.
            /// </summary>
            public readonly UInt32 Gap;

            public Storage(IntPtr file)
            {
                FileName = TilMethods.GetString(TilMethods.GetProperty(file, Tag.DataMeasGroupSignalDataRawFileName));
                Offset = TilMethods.GetULong(TilMethods.GetProperty(file, Tag.DataMeasGroupSignalDataRawFileOffset));
                DataSize = TilMethods.GetUInt(TilMethods.GetProperty(file, Tag.DataMeasGroupSignalDataRawFileDatasize));
                Gap = TilMethods.GetUInt(TilMethods.GetProperty(file, Tag.DataMeasGroupSignalDataRawFileGap));
            }
        }

        /// <summary>
        /// Handle to a native iterator that copies items of one element type into managed arrays.
        /// ItemCount comes from the group's sample count, and ItemSize from the native side.
        /// </summary>
        public struct Iterator
        {
            public readonly DataType DataType;
            public readonly UInt32 ItemSize;
            public readonly UInt64 ItemCount;
            /// <summary>
            /// Zero when no iterator property exists; every TilMethods iterator call then returns
            /// false or 0.
            /// </summary>
            private IntPtr iterator;

            public bool IsAvailable { get { return (iterator != IntPtr.Zero); } }

            /// <summary>
            /// The item size is queried at construction, so it is 0 for a zero handle and the size
            /// check in GetNextIteratorItems then fails for every element type.
            /// </summary>
            public Iterator(IntPtr iteratorProperty, DataType dataType, UInt64 itemCount)
            {
                DataType = dataType;
                ItemCount = itemCount;
                ItemSize = TilMethods.GetIteratorItemSize(iteratorProperty);
                iterator = iteratorProperty;
            }

            public bool Rewind()
            {
                return TilMethods.RewindIterator(iterator);
            }

            /// <summary>
            /// Allocates an array of ItemCount elements, rewinds so that the copy starts at the
            /// first item, and fills it in one native call. On any failure values is set to null,
            /// so callers can test either the result or the array.
            /// </summary>
            public bool CopyTo<T>(out T[] values)
            {
                if (!IsAvailable) { values = null; return false; }
                // ItemCount is the group's sample count; a very large count makes this allocation
                // fail before any native call happens.
                values = new T[ItemCount];
                Rewind();
                if (!CopyNextItemsTo(ref values))
                {
                    values = null;
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Continues from the iterator's current position and fills the whole array, so
            /// repeated calls with a smaller array read the data in consecutive chunks.
            /// </summary>
            public bool CopyNextItemsTo<T>(ref T[] values)
            {
                return TilMethods.GetNextIteratorItems(iterator, ref values);
            }
        }

        /// <summary>
        /// A named view read from the file; its items refer to signals by index into the groups
        /// loaded before it.
        /// </summary>
        public struct View
        {
            public readonly string Name;
            public readonly ViewItem[] Items;

            /// <summary>
            /// groups must already be built, because each ViewItem resolves its signal references
            /// against this array at construction.
            /// </summary>
            public View(IntPtr view, Group[] groups)
            {
                IntPtr comm = TilMethods.GetProperty(view, Tag.DataViewComm);
                Name = TilMethods.GetString(TilMethods.GetProperty(comm, Tag.DataViewCommName));
                IntPtr children = TilMethods.GetProperty(view, Tag.DataViewItem);
                Items = new ViewItem[TilMethods.GetVectorSize(children)];
                for (UInt32 v = 0; v < Items.Length; v++)
                    Items[v] = new ViewItem(TilMethods.GetVectorItem(children, v), groups);
            }
        }

        /// <summary>
        /// One entry of a view: the referenced signal plus display settings for its curve and axis,
        /// each read from its own tagged property.
        /// </summary>
        public struct ViewItem
        {
            public readonly SignalInfo Info;
            public readonly string Name;
            public readonly string Unit;
            public readonly double Factor;
            public readonly double Offset;
            public readonly double RefFactor;
            public readonly double RefOffset;
            public readonly bool SlotVisibleAttribute;
            public readonly bool CurveVisibleAttribute;
            public readonly int Digits;
            public readonly UInt32 CurveColor;
            public readonly UInt32 CurveThickness;
            public readonly UInt32 CurveLinePattern;
            public readonly double Begin;
            public readonly double End;
            public readonly int AxisPosition;
            public readonly int XAxisPosition;
            public readonly double AxisMin;
            public readonly double AxisMax;
            public readonly string AxisName;
            public readonly string AxisTitle;
            public readonly double AxisDefaultMin;
            public readonly double AxisDefaultMax;

            /// <summary>
            /// These simply expose the stored flags; unlike Marker.IsVisible they apply no extra
            /// condition.
            /// </summary>
            public bool IsSlotVisible { get { return SlotVisibleAttribute; } }
            public bool IsCurveVisible { get { return CurveVisibleAttribute; } }

            public ViewItem(IntPtr item, Group[] groups)
            {
                Info = new SignalInfo(TilMethods.GetProperty(item, Tag.DataViewItemSignalinfo), groups);
                IntPtr comm = TilMethods.GetProperty(item, Tag.DataViewItemComm);
                Name = TilMethods.GetString(TilMethods.GetProperty(comm, Tag.DataViewItemCommName));
                Unit = TilMethods.GetString(TilMethods.GetProperty(item, Tag.DataViewItemUnit));
                // Factor and RefFactor default to 1 when absent; all other numeric settings here
                // default to 0.
                Factor = TilMethods.GetDouble(TilMethods.GetProperty(item, Tag.DataViewItemFactor), 1.0);
                Offset = TilMethods.GetDouble(TilMethods.GetProperty(item, Tag.DataViewItemOffset));
                RefFactor = TilMethods.GetDouble(TilMethods.GetProperty(item, Tag.DataViewItemReffactor), 1);
                RefOffset = TilMethods.GetDouble(TilMethods.GetProperty(item, Tag.DataViewItemRefoffset));
                // Reads Tag.DataViewItemVisible, which has the same tag value as
                // DataViewItemSlotVisible.
                SlotVisibleAttribute = (TilMethods.GetUInt(TilMethods.GetProperty(item, Tag.DataViewItemVisible)) != 0);
                Digits = TilMethods.GetInt(TilMethods.GetProperty(item, Tag.DataViewItemDigits));
                CurveVisibleAttribute = (TilMethods.GetUInt(TilMethods.GetProperty(item, Tag.DataViewItemCurveVisible)) != 0);
                CurveColor = TilMethods.GetUInt(TilMethods.GetProperty(item, Tag.DataViewItemColor));
                CurveThickness = TilMethods.GetUInt(TilMethods.GetProperty(item, Tag.DataViewItemThickness));
                CurveLinePattern = TilMethods.GetUInt(TilMethods.GetProperty(item, Tag.DataViewItemPattern));
                Begin = TilMethods.GetDouble(TilMethods.GetProperty(item, Tag.DataViewItemBegin));
                End = TilMethods.GetDouble(TilMethods.GetProperty(item, Tag.DataViewItemEnd));
                AxisPosition = TilMethods.GetInt(TilMethods.GetProperty(item, Tag.DataViewItemAxisPos));
                XAxisPosition = TilMethods.GetInt(TilMethods.GetProperty(item, Tag.DataViewItemXAxisPos));
                AxisMin = TilMethods.GetDouble(TilMethods.GetProperty(item, Tag.DataViewItemAxisMin));
                AxisMax = TilMethods.GetDouble(TilMethods.GetProperty(item, Tag.DataViewItemAxisMax));
                AxisName = TilMethods.GetString(TilMethods.GetProperty(item, Tag.DataViewItemAxisName));
                AxisTitle = TilMethods.GetString(TilMethods.GetProperty(item, Tag.DataViewItemAxisTitle));
                AxisDefaultMin = TilMethods.GetDouble(TilMethods.GetProperty(item, Tag.DataViewItemAxisDefMin));
                AxisDefaultMax = TilMethods.GetDouble(TilMethods.GetProperty(item, Tag.DataViewItemAxisDefMax));
            }
        }

        /// <summary>
        /// Resolves a view item's measurement/group/signal indices into Signal references, keeping
        /// the raw indices alongside.
        /// </summary>
        public struct SignalInfo
        {
            public readonly UInt32 MeasIndex;
            public readonly UInt32 GroupIndex;
            public readonly UInt32 SignalIndex;
            public readonly Signal Signal;
            public readonly Signal RefSignal;

            /// <summary>
            /// True when the view item refers to the first signal of its group, which is the one
            /// stored as RefSignal.
            /// </summary>
            public bool IsRefSignal { get { return (SignalIndex == 0); } }

            public SignalInfo(IntPtr info, Group[] groups)
            {
                MeasIndex = TilMethods.GetUInt(TilMethods.GetProperty(info, Tag.DataViewItemSignalinfoMeasindex));
                GroupIndex = TilMethods.GetUInt(TilMethods.GetProperty(info, Tag.DataViewItemSignalinfoGroupindex));
                SignalIndex = TilMethods.GetUInt(TilMethods.GetProperty(info, Tag.DataViewItemSignalinfoSignalindex));
                // Both references start null and stay null unless the indices point inside the
                // loaded data, so callers must check them.
                Signal = null;
                RefSignal = null;
                // Only measurement index 0 is resolved, since Load reads just one measurement into
                // Groups; any other MeasIndex, or a GroupIndex past the end, leaves both
                // references null.
                if (MeasIndex == 0 && groups.Length > GroupIndex)
                {
                    // RefSignal is always the group's first signal whenever the group has any
                    // signals, whatever SignalIndex says.
                    if (groups[GroupIndex].Signals.Length > 0)
                        RefSignal = groups[GroupIndex].Signals[0];
                    // An out-of-range SignalIndex leaves Signal null while RefSignal may still be
                    // set.
                    if (groups[GroupIndex].Signals.Length > SignalIndex)
                        Signal = groups[GroupIndex].Signals[SignalIndex];
                }
            }
        }

        /// <summary>
        /// A point in time stored both as the raw day count since 1899-12-30 (Time64) and as
        /// calendar fields. Day counts of 0 or outside the accepted range leave all calendar fields
        /// 0, so IsAvailable is false.
        /// </summary>
        public struct Timestamp
        {
            public readonly int Year;
            public readonly int Month;
            public readonly int Day;
            public readonly int Hour;
            public readonly int Minute;
            public readonly int Second;
            public readonly int Microsecond;
            public readonly double Time64;

            /// <summary>
            /// Year is 0 only when a constructor rejected the day count, so it serves as the
            /// availability flag.
            /// </summary>
            public bool IsAvailable { get { return (Year != 0); } }

            /// <summary>
            /// Converts a DateTime into a day count relative to the same epoch and then goes
            /// through the same decoding as the double constructor.
            /// </summary>
            public Timestamp(DateTime date)
            {
                DateTime epoch = new DateTime(1899, 12, 30);
                // Ticks are 100 ns units, so dividing the tick difference by TicksPerDay yields
                // fractional days; noon on the epoch day gives 0.5.
                double time64 = (double)(date.Ticks - epoch.Ticks) / TimeSpan.TicksPerDay;
                Time64 = time64;
                // Exactly 0 is treated as "no time", so the epoch itself cannot be represented as
                // an available timestamp.
                if (time64 == 0 || time64 < -693593 || time64 > 2958465)
                {
                    Year = Month = Day = Hour = Minute = Second = Microsecond = 0;
                    return;
                }

                // Fractional days go back to ticks; the cast to long truncates toward zero.
                Int64 ticks = (long)(time64 * TimeSpan.TicksPerDay);
                // Adding 5 ticks, half a microsecond, makes the later truncation to microseconds
                // round to nearest instead of down.
                ticks += epoch.Ticks + 5;
                DateTime dt = new DateTime(ticks);
                Year = dt.Year;
                Month = dt.Month;
                Day = dt.Day;
                Hour = dt.Hour;
                Minute = dt.Minute;
                Second = dt.Second;
                // The remainder is the sub-second part in ticks; dividing by 20 and doubling gives
                // microseconds rounded down to an even number, so a remainder of 1234567 ticks
                // becomes 61728 and then 123456.
                Microsecond = ((int)(ticks % TimeSpan.TicksPerSecond)) / 20;
                Microsecond *= 2;
            }

            public Timestamp(double timestamp)
            {
                Time64 = timestamp;
                // Same rejection rule as the DateTime constructor: 0 or a value outside the range
                // gives an unavailable timestamp with Time64 still holding the input.
                if (timestamp == 0 || timestamp < -693593 || timestamp > 2958465)
                {
                    Year = Month = Day = Hour = Minute = Second = Microsecond = 0;
                    return;
                }

                // Same decoding steps as the DateTime constructor, including the 5-tick rounding
                // and the even-microsecond result.
                Int64 ticks = (long)(timestamp * TimeSpan.TicksPerDay);
                ticks += new DateTime(1899, 12, 30).Ticks + 5;
                DateTime dt = new DateTime(ticks);
                Year = dt.Year;
                Month = dt.Month;
                Day = dt.Day;
                Hour = dt.Hour;
                Minute = dt.Minute;
                Second = dt.Second;
                Microsecond = ((int)(ticks % TimeSpan.TicksPerSecond)) / 20;
                Microsecond *= 2;
            }

            /// <summary>
            /// Returns an empty string for an unavailable timestamp, otherwise year-month-day
            /// hour:minute:second followed by six microsecond digits.
            /// </summary>
            public override string ToString()
            {
                if (!IsAvailable) return string.Empty;
                // Numbers are formatted invariantly, but the separator before the microseconds is
                // the current culture's percent decimal separator, so the text differs between
                // cultures.
                return string.Format(CultureInfo.InvariantCulture, "{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}{6}{7:D6}",
                    Year, Month, Day, Hour, Minute, Second,
                    CultureInfo.CurrentCulture.NumberFormat.PercentDecimalSeparator, Microsecond);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Destroys the native object, if any, and drops all loaded data; version is not reset.
        /// </summary>
        public void Clear()
        {
            // Calls Dispose(false) rather than Dispose(), so the finalizer stays registered and
            // the object can be reused by a later Load.
            Dispose(false);
            FileName = null;
            Variables = null;
            Groups = null;
            Views = null;
        }

        /// <summary>
        /// Replaces any previous content, then builds the full managed tree from the file. It
        /// returns false, with everything cleared, when the file name cannot be set on the native
        /// object; a null fileName always takes this path, because SetString rejects null.
        /// </summary>
        public bool Load(string fileName)
        {
            Clear();
            // The full path is computed before the native call, so a relative name is resolved
            // against the process's current directory at this point.
            if (fileName != null) fileName = Path.GetFullPath(fileName);
            // If creation returns a zero handle, every following TilMethods call sees zero and
            // returns defaults, and SetString then fails, so Load returns false.
            obj = TilMethods.CreateObject(WeltetixTilGuid);
            IntPtr property = TilMethods.GetRootProperty(obj);
            IntPtr property2 = TilMethods.GetProperty(property, Tag.Info);
            // The version is read from the info branch before the file name is set, and it stays
            // stored even if the load then fails.
            version = TilMethods.GetUInt(TilMethods.GetProperty(property2, Tag.InfoVersion));
            if (!TilMethods.SetString(TilMethods.GetProperty(TilMethods.GetProperty(property, Tag.Control),
                Tag.ControlFilename), fileName))
            {
                Clear();
                return false;
            }
            property2 = TilMethods.GetProperty(property, Tag.Data);
            // Tags are relative to their parent property, so the same numeric value selects
            // different children at different depths; here tag 0 is requested under the
            // measurement property.
            IntPtr property3 = TilMethods.GetProperty(TilMethods.GetProperty(property2, Tag.DataMeas), 0);
            IntPtr property4 = TilMethods.GetProperty(property3, Tag.DataMeasComm);
            Variables = new VariableDictionary(TilMethods.GetProperty(property4, Tag.DataMeasCommVariable));
            property4 = TilMethods.GetProperty(property3, Tag.DataMeasGroup);
            uint count = TilMethods.GetVectorSize(property4);
            // Groups must be complete before the views are built, because each View resolves its
            // signal references into this array.
            Groups = new Group[count];
            for (UInt32 g = 0; g < count; g++)
                Groups[g] = new Group(TilMethods.GetVectorItem(property4, g));
            // property2 is reused: it now points at the view vector under the data branch.
            property2 = TilMethods.GetProperty(property2, Tag.DataView);
            count = TilMethods.GetVectorSize(property2);
            Views = new View[count];
            for (UInt32 v = 0; v < count; v++)
                Views[v] = new View(TilMethods.GetVectorItem(property2, v), Groups);
            // FileName is set only on success, so a non-null value means the managed tree reflects
            // that file.
            FileName = fileName;
            return true;
        }

        #endregion

        #region Inner Workings

        /// <summary>
        /// Releases the native object if Dispose was never called.
        /// </summary>
        ~Til()
        {
            Dispose(false);
        }

        /// <summary>
        /// Destroys the native object at most once; zeroing obj afterwards makes further calls,
        /// including one from the finalizer after Clear, do nothing. disposing is not used, since
        /// only the native handle is owned.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (obj != IntPtr.Zero)
            {
                TilMethods.DestroyObject(obj);
                obj = IntPtr.Zero;
            }
        }

        /// <summary>
        /// GC.SuppressFinalize is called only here, so objects released just through Clear still
        /// run the finalizer, which finds obj already zero.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// P/Invoke declarations for the native library, preceded by an explicit load of the DLL
        /// that matches the process bitness.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("kernel32.dll")]
            private static extern IntPtr LoadLibrary(string libFileName);

            /// <summary>
            /// Runs before the first call into this class and loads til_tms.dll from an x64 or x86
            /// subfolder next to this assembly, chosen by pointer size. The DllImport entries name
            /// only the file, so they bind to the already loaded module.
            /// </summary>
            static NativeMethods()
            {
                string dir = Path.GetDirectoryName(new Uri(typeof(NativeMethods).Assembly.CodeBase).LocalPath);
                string arch = (IntPtr.Size == 8 ? "\\x64\\" : "\\x86\\");
                LoadLibrary(dir + arch + "til_tms.dll");
            }

            [DllImport("til_tms.dll", CharSet = CharSet.Unicode)]
            internal static extern IntPtr TilCreateObject(string guid);

            [DllImport("til_tms.dll")]
            internal static extern void TilDestroyObject(IntPtr obj);

            [DllImport("til_tms.dll")]
            internal static extern IntPtr TilGetRootProperty(IntPtr obj);

            [DllImport("til_tms.dll")]
            internal static extern IntPtr TilGetProperty(IntPtr property, int tag);

            [DllImport("til_tms.dll")]
            internal static extern int TilGetType(IntPtr property);

            [DllImport("til_tms.dll")]
            internal static extern int TilGetUInt64(IntPtr property, out UInt64 value);

            [DllImport("til_tms.dll")]
            internal static extern int TilGetInt64(IntPtr property, out Int64 value);

            [DllImport("til_tms.dll")]
            internal static extern int TilGetFloat64(IntPtr property, out double value);

            [DllImport("til_tms.dll")]
            internal static extern int TilGetTime64(IntPtr property, out double value);

            /// <summary>
            /// The size comes back as a native-width integer and is narrowed to UInt32 by
            /// TilMethods.GetVectorSize.
            /// </summary>
            [DllImport("til_tms.dll")]
            internal static extern IntPtr TilGetVectorSize(IntPtr property);

            [DllImport("til_tms.dll")]
            internal static extern IntPtr TilGetVectorItem(IntPtr property, IntPtr index);

            /// <summary>
            /// Called twice by TilMethods.GetString: first with no buffer to learn the length, then
            /// with a buffer of that size.
            /// </summary>
            [DllImport("til_tms.dll", CharSet = CharSet.Unicode)]
            internal static extern int TilGetString(IntPtr property, StringBuilder value, IntPtr maxLength, ref IntPtr valueLength);

            [DllImport("til_tms.dll", CharSet = CharSet.Unicode)]
            internal static extern int TilSetString(IntPtr property, string value);

            [DllImport("til_tms.dll")]
            internal static extern int TilRewindIterator(IntPtr iterator);

            [DllImport("til_tms.dll")]
            internal static extern IntPtr TilGetIteratorItemSize(IntPtr iterator);

            /// <summary>
            /// One overload per element type, all taking a managed array that the native side fills
            /// with up to count items.
            /// </summary>
            [DllImport("til_tms.dll")]
            internal static extern int TilGetNextIteratorItems(IntPtr iterator, [Out] byte[] values, IntPtr count);

            [DllImport("til_tms.dll")]
            internal static extern int TilGetNextIteratorItems(IntPtr iterator, [Out] sbyte[] values, IntPtr count);

            [DllImport("til_tms.dll")]
            internal static extern int TilGetNextIteratorItems(IntPtr iterator, [Out] UInt16[] values, IntPtr count);

            [DllImport("til_tms.dll")]
            internal static extern int TilGetNextIteratorItems(IntPtr iterator, [Out] Int16[] values, IntPtr count);

            [DllImport("til_tms.dll")]
            internal static extern int TilGetNextIteratorItems(IntPtr iterator, [Out] UInt32[] values, IntPtr count);

            [DllImport("til_tms.dll")]
            internal static extern int TilGetNextIteratorItems(IntPtr iterator, [Out] Int32[] values, IntPtr count);

            [DllImport("til_tms.dll")]
            internal static extern int TilGetNextIteratorItems(IntPtr iterator, [Out] UInt64[] values, IntPtr count);

            [DllImport("til_tms.dll")]
            internal static extern int TilGetNextIteratorItems(IntPtr iterator, [Out] Int64[] values, IntPtr count);

            [DllImport("til_tms.dll")]
            internal static extern int TilGetNextIteratorItems(IntPtr iterator, [Out] float[] values, IntPtr count);

            [DllImport("til_tms.dll")]
            internal static extern int TilGetNextIteratorItems(IntPtr iterator, [Out] double[] values, IntPtr count);
        }

        /// <summary>
        /// Managed wrappers over NativeMethods that check for zero handles and failed calls and
        /// substitute a default value, so callers never see a native error code.
        /// </summary>
        private static class TilMethods
        {
            /// <summary>
            /// Sentinel passed as both maximum length and initial length when querying a string's
            /// size; if the native call leaves it unchanged, the string is treated as absent.
            /// </summary>
            private static readonly IntPtr queryStringLength = new IntPtr(-1);
            /// <summary>
            /// Shared placeholder passed by ref for the length argument on the second string read.
            /// </summary>
            private static IntPtr missingParameter = IntPtr.Zero;

            internal static IntPtr CreateObject(string guid)
            {
                if (guid == null) return IntPtr.Zero;
                return NativeMethods.TilCreateObject(guid);
            }

            internal static void DestroyObject(IntPtr obj)
            {
                if (obj == IntPtr.Zero) return;
                NativeMethods.TilDestroyObject(obj);
            }

            internal static IntPtr GetRootProperty(IntPtr obj)
            {
                if (obj == IntPtr.Zero) return IntPtr.Zero;
                return NativeMethods.TilGetRootProperty(obj);
            }

            /// <summary>
            /// A zero parent gives a zero child, which lets long GetProperty chains collapse safely
            /// to zero when any level is missing.
            /// </summary>
            internal static IntPtr GetProperty(IntPtr property, Tag tag)
            {
                if (property == IntPtr.Zero) return IntPtr.Zero;
                return NativeMethods.TilGetProperty(property, (int)tag);
            }

            internal static PropertyType GetType(IntPtr property)
            {
                if (property == IntPtr.Zero) return PropertyType.Void;
                return (PropertyType)NativeMethods.TilGetType(property);
            }

            /// <summary>
            /// A zero return from the native call means failure and yields defaultValue; otherwise
            /// the value written through out is returned.
            /// </summary>
            internal static UInt64 GetULong(IntPtr property, UInt64 defaultValue)
            {
                if (property == IntPtr.Zero) return defaultValue;
                UInt64 value;
                if (NativeMethods.TilGetUInt64(property, out value) == 0) return defaultValue;
                return value;
            }

            internal static UInt64 GetULong(IntPtr property) { return GetULong(property, 0); }

            internal static UInt32 GetUInt(IntPtr property, UInt32 defaultValue)
            {
                // The 64-bit read is truncated to 32 bits, and the default is widened and narrowed
                // back unchanged.
                return (UInt32)GetULong(property, defaultValue);
            }

            internal static UInt32 GetUInt(IntPtr property) { return GetUInt(property, 0); }

            internal static Int64 GetLong(IntPtr property, Int64 defaultValue)
            {
                if (property == IntPtr.Zero) return defaultValue;
                Int64 value;
                if (NativeMethods.TilGetInt64(property, out value) == 0) return defaultValue;
                return value;
            }

            internal static Int64 GetLong(IntPtr property) { return GetLong(property, 0); }

            internal static Int32 GetInt(IntPtr property, Int32 defaultValue)
            {
                // Truncates the 64-bit signed read to 32 bits; a default of -1 passes through as
                // -1.
                return (Int32)GetLong(property, defaultValue);
            }

            internal static Int32 GetInt(IntPtr property) { return GetInt(property, 0); }

            internal static double GetDouble(IntPtr property, double defaultValue)
            {
                if (property == IntPtr.Zero) return defaultValue;
                double value;
                if (NativeMethods.TilGetFloat64(property, out value) == 0) return defaultValue;
                return value;
            }

            internal static double GetDouble(IntPtr property) { return GetDouble(property, 0); }

            /// <summary>
            /// Missing or unreadable times return 0, which Timestamp treats as unavailable.
            /// </summary>
            internal static double GetTime64(IntPtr property)
            {
                if (property == IntPtr.Zero) return 0;
                double value;
                if (NativeMethods.TilGetTime64(property, out value) == 0) return 0;
                return value;
            }

            internal static UInt32 GetVectorSize(IntPtr property)
            {
                if (property == IntPtr.Zero) return 0;
                return (UInt32)NativeMethods.TilGetVectorSize(property);
            }

            /// <summary>
            /// No zero check: the item handle comes straight from the native call. Callers only
            /// loop up to GetVectorSize, which is 0 for a zero vector.
            /// </summary>
            internal static IntPtr GetVectorItem(IntPtr property, UInt32 index)
            {
                return NativeMethods.TilGetVectorItem(property, (IntPtr)index);
            }

            /// <summary>
            /// Reads a string in two passes: the first call has no buffer and reports the needed
            /// length through length, and the second fills a StringBuilder with that capacity. A
            /// missing property, an unchanged length or a failed second call all return
            /// defaultValue.
            /// </summary>
            internal static string GetString(IntPtr property, string defaultValue)
            {
                if (property == IntPtr.Zero) return defaultValue;
                IntPtr length = queryStringLength;
                NativeMethods.TilGetString(property, null, queryStringLength, ref length);
                if (length == queryStringLength) return defaultValue;
                StringBuilder stringBuilder = new StringBuilder((int)length);
                if (NativeMethods.TilGetString(property, stringBuilder, length, ref missingParameter) == 0)
                    return defaultValue;
                return stringBuilder.ToString();
            }

            /// <summary>
            /// The empty string is the default, so absent names, comments and units read as empty
            /// rather than null.
            /// </summary>
            internal static string GetString(IntPtr property) { return GetString(property, string.Empty); }

            /// <summary>
            /// Returns false without a native call when either the property or the value is null.
            /// </summary>
            internal static bool SetString(IntPtr property, string value)
            {
                if (property == IntPtr.Zero || value == null) return false;
                return NativeMethods.TilSetString(property, value) != 0;
            }

            internal static UInt32 GetIteratorItemSize(IntPtr iterator)
            {
                if (iterator == IntPtr.Zero) return 0;
                return (UInt32)NativeMethods.TilGetIteratorItemSize(iterator);
            }

            internal static bool RewindIterator(IntPtr iterator)
            {
                if (iterator == IntPtr.Zero) return false;
                return NativeMethods.TilRewindIterator(iterator) != 0;
            }

            /// <summary>
            /// Fills values from the iterator's current position with one native call for the whole
            /// array. It returns false for a zero iterator, a null array, an element size that
            /// differs from the iterator's item size, or an element type with no matching overload.
            /// </summary>
            internal static bool GetNextIteratorItems<T>(IntPtr iterator, ref T[] values)
            {
                if (iterator == IntPtr.Zero || values == null) return false;
                // For example a float64 iterator reports item size 8, so requesting Int32 values
                // fails here instead of reinterpreting the bytes.
                if (GetIteratorItemSize(iterator) != Marshal.SizeOf(typeof(T))) return false;
                // Each branch casts the generic array to its concrete type so that the matching
                // P/Invoke overload is chosen.
                if (typeof(T) == typeof(double))
                    return (NativeMethods.TilGetNextIteratorItems(iterator, values as double[], (IntPtr)values.Length) != 0);
                if (typeof(T) == typeof(UInt16))
                    return (NativeMethods.TilGetNextIteratorItems(iterator, values as UInt16[], (IntPtr)values.Length) != 0);
                if (typeof(T) == typeof(UInt32))
                    return (NativeMethods.TilGetNextIteratorItems(iterator, values as UInt32[], (IntPtr)values.Length) != 0);
                if (typeof(T) == typeof(Int32))
                    return (NativeMethods.TilGetNextIteratorItems(iterator, values as Int32[], (IntPtr)values.Length) != 0);
                if (typeof(T) == typeof(UInt64))
                    return (NativeMethods.TilGetNextIteratorItems(iterator, values as UInt64[], (IntPtr)values.Length) != 0);
                if (typeof(T) == typeof(byte))
                    return (NativeMethods.TilGetNextIteratorItems(iterator, values as byte[], (IntPtr)values.Length) != 0);
                if (typeof(T) == typeof(Int64))
                    return (NativeMethods.TilGetNextIteratorItems(iterator, values as Int64[], (IntPtr)values.Length) != 0);
                if (typeof(T) == typeof(Int16))
                    return (NativeMethods.TilGetNextIteratorItems(iterator, values as Int16[], (IntPtr)values.Length) != 0);
                if (typeof(T) == typeof(sbyte))
                    return (NativeMethods.TilGetNextIteratorItems(iterator, values as sbyte[], (IntPtr)values.Length) != 0);
                if (typeof(T) == typeof(float))
                    return (NativeMethods.TilGetNextIteratorItems(iterator, values as float[], (IntPtr)values.Length) != 0);
                return false;
            }
        }

        /// <summary>
        /// Type codes returned by TilGetType; VariableDictionary uses them to decide which values
        /// to keep.
        /// </summary>
        private enum PropertyType
        {
            Void = 0,
            Bool = 1,
            Int8 = 2,
            Int16 = 3,
            Int32 = 4,
            Int64 = 5,
            UInt8 = 8,
            UInt16 = 9,
            UInt32 = 10,
            UInt64 = 11,
            Float32 = 32,
            Float64 = 33,
            Float80 = 34,
            Time64 = 40,
            Data = 64,
            AnsiString = 65,
            WideString = 66,
            Collection = 128,
            Vector = 129,
            Iterator = 130
        }

        /// <summary>
        /// Tag numbers for child properties. Each value is relative to its parent, which is why
        /// many names share a number; the name spells out the path from the root.
        /// </summary>
        private enum Tag
        {
            Local = 0x01,
            LocalLangid = 0x01,
            LocalResolvedlangid = 0x02,
            LocalSupportedlangids = 0x03,
            Info = 0x02,
            InfoSupportedtypes = 0x01,
            InfoSupportedtypesGuid = 0x01,
            InfoSupportedtypesDescription = 0x02,
            InfoSupportedtypesExtension = 0x03,
            InfoSupportedtypesArgguids = 0x04,
            InfoSupportedtypesFeatures = 0x05,
            InfoSupportedtypesFeaturesGuid = 0x01,
            InfoSupportedtypesFeaturesData = 0x02,
            InfoVersion = 0x02,
            Control = 0x03,
            ControlTypeindex = 0x01,
            ControlArgs = 0x02,
            ControlArgsGuid = 0x01,
            ControlArgsData = 0x02,
            ControlFilename = 0x03,
            Data = 0x04,
            DataComm = 0x01,
            DataCommName = 0x01,
            DataCommComment = 0x02,
            DataCommVariable = 0x03,
            DataCommVariableKey = 0x01,
            DataCommVariableValue = 0x02,
            DataMeas = 0x03,
            DataMeasComm = 0x01,
            DataMeasCommName = 0x01,
            DataMeasCommComment = 0x02,
            DataMeasCommVariable = 0x03,
            DataMeasCommVariableKey = 0x01,
            DataMeasCommVariableValue = 0x02,
            DataMeasGroup = 0x02,
            DataMeasGroupComm = 0x01,
            DataMeasGroupCommName = 0x01,
            DataMeasGroupCommComment = 0x02,
            DataMeasGroupCommVariable = 0x03,
            DataMeasGroupCommVariableKey = 0x01,
            DataMeasGroupCommVariableValue = 0x02,
            DataMeasGroupSamplecount = 0x02,
            DataMeasGroupSamplerate = 0x03,
            DataMeasGroupInfo = 0x04,
            DataMeasGroupInfoTime = 0x01,
            DataMeasGroupInfoTimeHwsetup = 0x01,
            DataMeasGroupInfoTimeStart = 0x02,
            DataMeasGroupInfoTimeHwreadout = 0x03,
            DataMeasGroupInfoTimeStamp = 0x04,
            DataMeasGroupInfoTimeStampSampleindex = 0x01,
            DataMeasGroupInfoTimeStampTime = 0x02,
            DataMeasGroupInfoTimeSection = 0x04,
            DataMeasGroupInfoTimeSectionSampleindex = 0x01,
            DataMeasGroupInfoTimeSectionStart = 0x02,
            DataMeasGroupSignal = 0x05,
            DataMeasGroupSignalComm = 0x01,
            DataMeasGroupSignalCommName = 0x01,
            DataMeasGroupSignalCommComment = 0x02,
            DataMeasGroupSignalCommVariable = 0x03,
            DataMeasGroupSignalCommVariableKey = 0x01,
            DataMeasGroupSignalCommVariableValue = 0x02,
            DataMeasGroupSignalInternalname = 0x02,
            DataMeasGroupSignalUnit = 0x03,
            DataMeasGroupSignalData = 0x04,
            DataMeasGroupSignalDataRaw = 0x01,
            DataMeasGroupSignalDataRawType = 0x01,
            DataMeasGroupSignalDataRawFactor = 0x02,
            DataMeasGroupSignalDataRawOffset = 0x03,
            DataMeasGroupSignalDataRawFile = 0x04,
            DataMeasGroupSignalDataRawFileName = 0x01,
            DataMeasGroupSignalDataRawFileOffset = 0x02,
            DataMeasGroupSignalDataRawFileDatasize = 0x03,
            DataMeasGroupSignalDataRawFileGap = 0x04,
            DataMeasGroupSignalDataRawIterator = 0x05,
            DataMeasGroupSignalDataInvalidvalue = 0x02,
            DataMeasGroupSignalDataIterator = 0x03,
            DataMeasGroupSignalDataFlags = 0x04,
            DataMeasGroupSignalDataFlagsQuantized = 0x01,
            DataMeasGroupSignalDataFlagsWraparoundcounter = 0x02,
            DataMeasGroupSignalRefsignal = 0x05,
            DataMeasGroupSignalRefsignalFactor = 0x01,
            DataMeasGroupSignalRefsignalOffset = 0x02,
            DataMeasGroupSignalView = 0x06,
            DataMeasGroupSignalViewMin = 0x01,
            DataMeasGroupSignalViewMax = 0x02,
            DataMeasGroupSignalMarker = 0x07,
            DataMeasGroupSignalMarkerName = 0x01,
            DataMeasGroupSignalMarkerSampleindex = 0x02,
            DataMeasGroupSignalMarkerVisible = 0x03,
            DataMeasGroupSignalMarkerType = 0x04,
            DataMeasGroupSignalMarkerText = 0x05,
            DataMeasGroupSignalMarkerTextangle = 0x06,
            DataMeasGroupSignalMarkerTextdistance = 0x07,
            DataView = 0x04,
            DataViewComm = 0x01,
            DataViewCommName = 0x01,
            DataViewItem = 0x02,
            DataViewItemComm = 0x01,
            DataViewItemCommName = 0x01,
            DataViewItemSignalinfo = 0x02,
            DataViewItemSignalinfoMeasindex = 0x01,
            DataViewItemSignalinfoGroupindex = 0x02,
            DataViewItemSignalinfoSignalindex = 0x03,
            DataViewItemUnit = 0x03,
            DataViewItemFactor = 0x04,
            DataViewItemOffset = 0x05,
            DataViewItemReffactor = 0x06,
            DataViewItemRefoffset = 0x07,
            DataViewItemVisible = 0x08,
            DataViewItemSlotVisible = 0x08,
            DataViewItemDigits = 0x09,
            DataViewItemCurveVisible = 0x0A,
            DataViewItemColor = 0x0B,
            DataViewItemThickness = 0x0C,
            DataViewItemPattern = 0x0D,
            DataViewItemBegin = 0x0E,
            DataViewItemEnd = 0x0F,
            DataViewItemAxisPos = 0x10,
            DataViewItemXAxisPos = 0x11,
            DataViewItemAxisMin = 0x12,
            DataViewItemAxisMax = 0x13,
            DataViewItemAxisName = 0x14,
            DataViewItemAxisTitle = 0x15,
            DataViewItemAxisDefMin = 0x16,
            DataViewItemAxisDefMax = 0x17
        }

        /// <summary>
        /// Class identifier passed to TilCreateObject in Load.
        /// </summary>
        private const string WeltetixTilGuid = "{35F0EC67-B7ED-4627-9EF6-563016B176B5}";
        /// <summary>
        /// Set by Load from the native info branch and exposed through Version.
        /// </summary>
        private uint version;
        /// <summary>
        /// Native object handle, zero when nothing is loaded; Dispose and Clear release it.
        /// </summary>
        private IntPtr obj;

        /// <summary>
        /// All of these have private setters and are replaced as a whole by Load and Clear.
        /// </summary>
        public string FileName { get; private set; }
        public VariableDictionary Variables { get; private set; }
        public Group[] Groups { get; private set; }
        public View[] Views { get; private set; }
        public UInt32 Version { get { return version; } }

        #endregion
    }
}
