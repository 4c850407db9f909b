/*
 * Gives each DSP generic structure a local word cache with change tracking. The indexer and
 * SetWords edit the cache, WriteFields sends only the words that differ from what the DSP is known
 * to hold, and Read or ReadFields refresh both the cache and that record from the DSP. Every
 * transfer goes through the owning driver's WriteGenericStructure or ReadGenericStructure,
 * addressed by Type and Index plus a word offset.
 */
using System;
using MelneTia.Components.Core;

namespace MelneTia.Components.AuditoryHardware
{
    public abstract partial class GenericStructureDriver
    {
        /// <summary>
        /// How a set of structures is written: <c>CreateNewFile</c> writes every field, <c>UpdateChanged</c> only the changed ones.
        /// </summary>
        public enum WriteMode
        {
            UpdateChanged,
            CreateNewFile
        }

        /// <summary>
        /// A DSP generic structure: a block of words of one <see cref="GenericStructureType"/> and index that the
        /// driver keeps a copy of, tracks changes in, and reads from or writes to the DSP.
        /// </summary>
        public abstract class GenericStructure
        {
            private readonly short[] data;
            /// <summary>
            /// Last value sent to or read from the DSP; it means something only where known is
            /// true.
            /// </summary>
            private readonly short[] device;
            /// <summary>
            /// Set by the indexer and MarkAllChanged and never cleared, so an unforced write never
            /// sends a word that was read but never set.
            /// </summary>
            private readonly bool[] touched;
            /// <summary>
            /// Set when a write or read fixes the DSP's value; only MarkAllChanged clears it.
            /// </summary>
            private readonly bool[] known;
            private readonly bool requiresStopStim;

            protected GenericStructure(GenericStructureDriver driver, GenericStructureType type, int index, int size, bool requiresStopStim)
            {
                Driver = driver;
                Type = type;
                Index = index;
                data = new short[size];
                device = new short[size];
                touched = new bool[size];
                known = new bool[size];
                this.requiresStopStim = requiresStopStim;
            }

            public GenericStructureDriver Driver { get; private set; }

            public GenericStructureType Type { get; private set; }

            public int Index { get; private set; }

            public int Size
            {
                get { return data.Length; }
            }

            public int DirtyFieldCount
            {
                get
                {
                    int count = 0;
                    for (int i = 0; i < data.Length; i++)
                    {
                        count += IsDirty(i) ? 1 : 0;
                    }
                    return count;
                }
            }

            /// <summary>A word is changed when it was set and the DSP is not known to hold its value.</summary>
            private bool IsDirty(int offset)
            {
                // Setting a word back to the value already written makes it clean again: write 5,
                // set 7, set 5, and the word is not sent.
                return touched[offset] && (!known[offset] || data[offset] != device[offset]);
            }

            /// <summary>Marks every word changed, so that the next write sends the whole structure.</summary>
            protected void MarkAllChanged()
            {
                for (int i = 0; i < data.Length; i++)
                {
                    touched[i] = true;
                    known[i] = false;
                }
            }

            /// <summary>Gets or sets a word.</summary>
            protected short this[int offset]
            {
                get { return data[offset]; }
                set
                {
                    data[offset] = value;
                    touched[offset] = true;
                }
            }

            protected short[] GetWords(int offset, int count)
            {
                var words = new short[count];
                Array.Copy(data, offset, words, 0, count);
                return words;
            }

            protected void SetWords(int offset, short[] words)
            {
                for (int i = 0; i < words.Length; i++)
                {
                    this[offset + i] = words[i];
                }
            }

            public bool WriteRequiresStopStim()
            {
                // A structure whose words are all untouched or unchanged needs no stop, even when
                // it was built with the flag set.
                return requiresStopStim && DirtyFieldCount > 0;
            }

            public void Write(WriteMode writeMode)
            {
                Write(writeMode == WriteMode.CreateNewFile);
            }

            /// <summary>Writes every field when <paramref name="force"/> is set, else the changed ones.</summary>
            public void Write(bool force)
            {
                WriteFields(force, 0, (short)data.Length);
            }

            public void WriteField(bool force, short offset)
            {
                WriteFields(force, offset, 1);
            }

            public void WriteFields(bool force, short offset, short count)
            {
                // Words are grouped into runs, so each contiguous block costs one driver command.
                // With Size 5 and words 1, 2 and 4 dirty, this sends offset 1 with two words, then
                // offset 4 with one; a forced call sends the whole range at once.
                int start = offset;
                int end = offset + count;
                while (start < end)
                {
                    if (!force && !IsDirty(start))
                    {
                        start++;
                        continue;
                    }
                    int stop = start;
                    while (stop < end && (force || IsDirty(stop)))
                    {
                        stop++;
                    }
                    // If the driver throws here, the runs already sent stay recorded as known,
                    // while this run and later ones stay dirty for the next write.
                    Driver.WriteGenericStructure(Type, Index, start, GetWords(start, stop - start));
                    // Recording what was sent is what keeps these words clean until the cache
                    // changes again.
                    Array.Copy(data, start, device, start, stop - start);
                    for (int i = start; i < stop; i++)
                    {
                        known[i] = true;
                    }
                    start = stop;
                }
            }

            public void Read()
            {
                ReadFields(0, (short)data.Length);
            }

            public void ReadFields(short offset, short count)
            {
                // The driver throws unless exactly count words come back, so the copies below
                // always have enough source words.
                short[] words = Driver.ReadGenericStructure(Type, Index, offset, count);
                // Refreshed words end up clean because the cache and the DSP record now match, and
                // any unsent edits in this range are overwritten.
                Array.Copy(words, 0, data, offset, count);
                Array.Copy(words, 0, device, offset, count);
                for (int i = offset; i < offset + count; i++)
                {
                    known[i] = true;
                }
            }

            public DumpStructure GetFieldDump()
            {
                // Dumps the cached words rather than a fresh read, labelled with the runtime class
                // name and Index.
                var dump = new DumpStructure(GetType().Name, Index);
                for (int i = 0; i < data.Length; i++)
                {
                    dump.AddField(i, data[i]);
                }
                return dump;
            }
        }
    }
}
