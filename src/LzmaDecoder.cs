/*
 * Range-decodes LZMA into a circular dictionary window and streams the output to an IByteSink;
 * BcjX86Sink, placed in front of another sink, rewrites call operands before passing bytes on. The
 * constructor validates properties, resets every probability and reads the coder's 5-byte
 * preamble. Decode then runs the literal, match and rep state machine and throws
 * InvalidDataException on malformed data. Put and Copy fill the window, and Flush hands unsent
 * bytes to the sink at each wrap or every 1 MiB, checking cancellation.
 */
using System;
using System.Threading;

namespace CyneRex.WebSetup
{
    // LZMA decoder for the raw streams that carry no end marker: the exact length is
    // known from the index, so decoding stops after <size> bytes.
    internal sealed class LzmaDecoder
    {
        private const int NumStates = 12;
        private const int PosBitsMax = 4;
        private const int LenToPosStates = 4;
        private const int AlignBits = 4;
        private const int EndPosModelIndex = 14;
        private const int FullDistances = 1 << (EndPosModelIndex / 2);
        private const int MatchMinLen = 2;
        private const int FlushEvery = 1 << 20;

        private readonly System.IO.Stream input;
        private readonly byte[] inBuf = new byte[1 << 16];
        private int inPos, inLen;
        /// <summary>
        /// Packed bytes still allowed to be read. Refill never asks the input for more than this,
        /// so the stream may carry other data after this one.
        /// </summary>
        private long inLeft;
        private uint range = 0xFFFFFFFF, code;
        private readonly int lc, lp, pb;
        private readonly byte[] window;
        /// <summary>
        /// pos is the next write slot in the circular window, flushed is how far the sink has been
        /// fed, and full says whether the window has wrapped, so that distances may reach back
        /// across its end.
        /// </summary>
        private int pos, flushed;
        private bool full;
        private long total;
        private CancellationToken token;

        private readonly ushort[] literals;
        private readonly ushort[] isMatch = new ushort[NumStates << PosBitsMax];
        private readonly ushort[] isRep = new ushort[NumStates];
        private readonly ushort[] isRepG0 = new ushort[NumStates];
        private readonly ushort[] isRepG1 = new ushort[NumStates];
        private readonly ushort[] isRepG2 = new ushort[NumStates];
        private readonly ushort[] isRep0Long = new ushort[NumStates << PosBitsMax];
        private readonly ushort[] posSlots = new ushort[LenToPosStates << 6];
        private readonly ushort[] posDecoders = new ushort[FullDistances - EndPosModelIndex + 1];
        private readonly ushort[] align = new ushort[1 << AlignBits];
        /// <summary>
        /// Layout: slots 0 and 1 are the two choice bits, then sixteen 8-slot low trees from 2,
        /// sixteen mid trees from 130, and one 256-slot high tree from 258, for 514 entries in all.
        /// </summary>
        private readonly ushort[] lenProbs = new ushort[2 + (1 << PosBitsMax << (3 + 1)) + (1 << 8)];
        private readonly ushort[] repLenProbs = new ushort[2 + (1 << PosBitsMax << (3 + 1)) + (1 << 8)];

        public LzmaDecoder(System.IO.Stream input, long packedSize, int lc, int lp, int pb, int dictSize)
        {
            if (lc > 8 || lp > PosBitsMax || pb > PosBitsMax)
                throw new System.IO.InvalidDataException("bad LZMA properties");
            this.input = input;
            inLeft = packedSize;
            this.lc = lc; this.lp = lp; this.pb = pb;
            window = new byte[Math.Max(dictSize, 1 << 16)];
            // + binds tighter than <<, so the size is 0x300 << (lc + lp); lc = 3 and lp = 0 give
            // 6144 probabilities.
            literals = new ushort[0x300 << lc + lp];
            foreach (var group in new[] { literals, isMatch, isRep, isRepG0, isRepG1, isRepG2,
                isRep0Long, posSlots, posDecoders, align, lenProbs, repLenProbs })
                for (int i = 0; i < group.Length; i++) group[i] = 1024;
            if (NextByte() != 0) throw new System.IO.InvalidDataException("bad LZMA stream start");
            for (int i = 0; i < 4; i++) code = (code << 8) | NextByte();
        }

        public void Decode(long size, IByteSink sink, CancellationToken token)
        {
            int state = 0;
            uint rep0 = 0, rep1 = 0, rep2 = 0, rep3 = 0;
            int posMask = (1 << pb) - 1, litMask = (1 << lp) - 1;
            this.token = token;
            while (total < size)
            {
                int posState = (int)total & posMask;
                if (Bit(isMatch, (state << PosBitsMax) + posState) == 0)
                {
                    int prev = total > 0 ? GetByte(1) : 0;
                    int symbol = 1;
                    // The context is the low lp bits of the position and the top lc bits of the
                    // previous byte. With lc = 3, lp = 0 and prev 0xA5, 0xA5 >> 5 = 5, so the
                    // offset is 5 * 0x300 = 3840.
                    int offset = 0x300 * ((((int)total & litMask) << lc) + (prev >> (8 - lc)));
                    // After a match, the byte at rep0 guides decoding until the first bit that
                    // differs, and then the plain tree finishes the literal.
                    if (state >= 7)
                    {
                        int matchByte = GetByte(rep0 + 1);
                        do
                        {
                            int matched = (matchByte >> 7) & 1;
                            matchByte <<= 1;
                            int bit = Bit(literals, offset + ((1 + matched) << 8) + symbol);
                            symbol = (symbol << 1) | bit;
                            if (matched != bit) break;
                        }
                        while (symbol < 0x100);
                    }
                    while (symbol < 0x100)
                        symbol = (symbol << 1) | Bit(literals, offset + symbol);
                    Put((byte)symbol, sink);
                    state = state < 4 ? 0 : state < 10 ? state - 3 : state - 6;
                    continue;
                }
                int len;
                if (Bit(isRep, state) != 0)
                {
                    if (total == 0) throw new System.IO.InvalidDataException("LZMA stream starts with a repeat");
                    // A hit on rep1, rep2 or rep3 moves that distance to rep0 and shifts the ones
                    // before it down one place.
                    if (Bit(isRepG0, state) != 0)
                    {
                        uint distance;
                        if (Bit(isRepG1, state) != 0)
                        {
                            if (Bit(isRepG2, state) != 0)
                            {
                                distance = rep3;
                                rep3 = rep2;
                            }
                            else distance = rep2;
                            rep2 = rep1;
                        }
                        else distance = rep1;
                        rep1 = rep0;
                        rep0 = distance;
                    }
                    else if (Bit(isRep0Long, (state << PosBitsMax) + posState) == 0)
                    {
                        state = state < 7 ? 9 : 11;
                        Put(GetByte(rep0 + 1), sink);
                        continue;
                    }
                    len = MatchMinLen + Length(repLenProbs, posState);
                    state = state < 7 ? 8 : 11;
                }
                else
                {
                    rep3 = rep2;
                    rep2 = rep1;
                    rep1 = rep0;
                    len = MatchMinLen + Length(lenProbs, posState);
                    state = state < 7 ? 7 : 10;
                    rep0 = Distance(len - MatchMinLen);
                    if (rep0 == 0xFFFFFFFF)
                        throw new System.IO.InvalidDataException("LZMA end marker before the end of the data");
                    // rep0 is the distance minus one. Before the first wrap it must point into
                    // bytes already written, and it may never reach beyond the window.
                    if (rep0 >= window.Length || (!full && rep0 >= pos))
                        throw new System.IO.InvalidDataException("bad LZMA match distance");
                }
                if (len > size - total)
                    throw new System.IO.InvalidDataException("LZMA match runs past the end of the data");
                Copy(rep0 + 1, len, sink);
            }
            Flush(sink);
        }

        /// <summary>
        /// Two choice bits pick the range. A 0 gives 0-7 from the low tree for posState; 1 then 0
        /// gives 8-15 from the mid tree; 1 then 1 gives 16-271 from the high tree. Callers add 2.
        /// </summary>
        private int Length(ushort[] probs, int posState)
        {
            if (Bit(probs, 0) == 0) return Tree(probs, 2 + (posState << 3), 3);
            if (Bit(probs, 1) == 0) return 8 + Tree(probs, 130 + (posState << 3), 3);
            return 16 + Tree(probs, 258, 8);
        }

        private uint Distance(int len)
        {
            int lenState = Math.Min(len, 3);
            int slot = Tree(posSlots, lenState << 6, 6);
            if (slot < 4) return (uint)slot;
            // Larger slots give a base and a footer width. Slot 9 has footerBits 3 and base (2 |
            // 1) << 3 = 24, covering 24-31, with its reverse tree at posDecoders offset 24 - 9 =
            // 15.
            int footerBits = (slot >> 1) - 1;
            uint result = (uint)((2 | (slot & 1)) << footerBits);
            if (slot < EndPosModelIndex)
                return result + (uint)ReverseTree(posDecoders, (int)result - slot, footerBits);
            result += DirectBits(footerBits - AlignBits) << AlignBits;
            return result + (uint)ReverseTree(align, 0, AlignBits);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private int Bit(ushort[] probs, int i)
        {
            // p is the 11-bit probability of a 0. From range 0xFFFFFFFF and p = 1024, bound is
            // 0x1FFFFF * 1024 = 0x7FFFFC00.
            uint p = probs[i];
            uint bound = (range >> 11) * p;
            int r;
            // A code below bound decodes 0 and keeps the lower part of the range; p then moves
            // 1/32 of the way toward 2048, or toward 0 for a 1.
            if (code < bound)
            {
                range = bound;
                probs[i] = (ushort)(p + ((2048 - p) >> 5));
                r = 0;
            }
            else
            {
                range -= bound;
                code -= bound;
                probs[i] = (ushort)(p - (p >> 5));
                r = 1;
            }
            if (range < (1 << 24))
            {
                range <<= 8;
                code = (code << 8) | NextByte();
            }
            return r;
        }

        private int Tree(ushort[] probs, int offset, int bits)
        {
            int i = 1;
            // Bits are read most significant first. i starts at 1, so subtracting 1 << bits leaves
            // the value.
            for (int b = 0; b < bits; b++) i = (i << 1) + Bit(probs, offset + i);
            return i - (1 << bits);
        }

        private int ReverseTree(ushort[] probs, int offset, int bits)
        {
            int i = 1, result = 0;
            for (int b = 0; b < bits; b++)
            {
                int bit = Bit(probs, offset + i);
                i = (i << 1) | bit;
                result |= bit << b;
            }
            return result;
        }

        private uint DirectBits(int bits)
        {
            uint result = 0;
            while (bits-- > 0)
            {
                range >>= 1;
                // These bits have equal probability. A set top bit in code after the subtraction
                // means a 0: mask restores code, and mask + 1 wraps to 0. Otherwise mask is 0 and
                // the bit is 1.
                code -= range;
                uint mask = 0 - (code >> 31);
                code += range & mask;
                if (range < (1 << 24))
                {
                    range <<= 8;
                    code = (code << 8) | NextByte();
                }
                result = (result << 1) + mask + 1;
            }
            return result;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private uint NextByte()
        {
            return inPos < inLen ? inBuf[inPos++] : Refill();
        }

        private uint Refill()
        {
            // Reads never exceed the packed bytes still owed; a request of zero means the coder
            // ran past packedSize.
            int want = (int)Math.Min(inBuf.Length, inLeft);
            if (want <= 0) throw new System.IO.InvalidDataException("LZMA stream is truncated");
            inLen = input.Read(inBuf, 0, want);
            if (inLen <= 0) throw new System.IO.EndOfStreamException("LZMA stream is truncated");
            inLeft -= inLen;
            inPos = 0;
            return inBuf[inPos++];
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private byte GetByte(uint dist)
        {
            // dist 1 is the last byte written. Negative indices wrap, so pos 2 and dist 5 in a
            // 65536-byte window read index 65533.
            int i = pos - (int)dist;
            return window[i >= 0 ? i : i + window.Length];
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private void Put(byte b, IByteSink sink)
        {
            window[pos++] = b;
            total++;
            if (pos == window.Length || pos - flushed >= FlushEvery) Flush(sink);
        }

        private void Copy(uint dist, int len, IByteSink sink)
        {
            int src = pos - (int)dist;
            if (src < 0) src += window.Length;
            while (len > 0)
            {
                // Each chunk stays contiguous for both source and destination and stops at the
                // flush threshold, so the flush check below runs at the right points.
                int chunk = Math.Min(len, Math.Min(window.Length - pos, window.Length - src));
                chunk = Math.Min(chunk, FlushEvery - (pos - flushed));
                // When the source overlaps ahead of the destination, a forward byte copy repeats
                // the pattern: dist 1 and length 4 after 'a' write 'aaaa', which BlockCopy would
                // not.
                if (src < pos && dist < chunk)
                    for (int i = 0; i < chunk; i++) window[pos + i] = window[src + i];
                else
                    Buffer.BlockCopy(window, src, window, pos, chunk);
                pos += chunk;
                src += chunk;
                total += chunk;
                len -= chunk;
                if (src == window.Length) src = 0;
                if (pos == window.Length || pos - flushed >= FlushEvery) Flush(sink);
            }
        }

        private void Flush(IByteSink sink)
        {
            token.ThrowIfCancellationRequested();
            // The sink receives the window array itself, so it must copy anything it keeps before
            // the window is overwritten.
            if (pos > flushed) sink.Write(window, flushed, pos - flushed);
            flushed = pos;
            if (pos == window.Length) { pos = 0; flushed = 0; full = true; }
        }
    }

    // Reverses the x86 BCJ filter.
    internal sealed class BcjX86Sink : IByteSink
    {
        /// <summary>
        /// Buffers incoming bytes, converts what can be decided and passes that prefix on, keeping
        /// the undecided tail for the next Write. ip counts the bytes already passed on, so each
        /// address is taken relative to its own stream position.
        /// </summary>
        private readonly IByteSink next;
        private readonly byte[] buffer = new byte[(1 << 20) + 16];
        private int length;
        private uint ip, state;
        private static readonly bool[] AllowedStatus = { true, true, true, false, true, false, false, false };
        private static readonly int[] BitNumber = { 0, 1, 2, 2, 3, 3, 3, 3 };

        public BcjX86Sink(IByteSink next) { this.next = next; }

        public void Write(byte[] data, int offset, int count)
        {
            while (count > 0)
            {
                int take = Math.Min(count, buffer.Length - length);
                Buffer.BlockCopy(data, offset, buffer, length, take);
                length += take;
                offset += take;
                count -= take;
                int converted = Convert(buffer, length);
                if (converted > 0)
                {
                    next.Write(buffer, 0, converted);
                    Buffer.BlockCopy(buffer, converted, buffer, 0, length - converted);
                    length -= converted;
                    ip += (uint)converted;
                }
            }
        }

        /// <summary>
        /// Must follow the last Write: the bytes Convert left undecided are passed on unchanged.
        /// </summary>
        public void Finish()
        {
            if (length > 0) next.Write(buffer, 0, length);
            length = 0;
        }

        private static bool Test86MSByte(byte b) { return b == 0 || b == 0xFF; }

        private int Convert(byte[] data, int size)
        {
            // An opcode plus its 4-byte operand needs 5 bytes, so shorter input waits for more.
            if (size < 5) return 0;
            uint ip = this.ip + 5;
            int bufferPos = 0;
            long prevMask = -1;
            uint state = this.state & 7;
            while (true)
            {
                int p;
                // (b & 0xFE) == 0xE8 matches both 0xE8 and 0xE9. The last 4 bytes are not scanned,
                // because their operand may be incomplete.
                for (p = bufferPos; p < size - 4; p++)
                    if ((data[p] & 0xFE) == 0xE8) break;
                bufferPos = p;
                if (p >= size - 4) break;
                long offset = bufferPos - prevMask;
                if (offset > 3) state = 0;
                else
                {
                    state = (state << (int)(offset - 1)) & 7;
                    if (state != 0)
                    {
                        byte b = data[p + 4 - BitNumber[state]];
                        if (!AllowedStatus[state] || Test86MSByte(b))
                        {
                            prevMask = bufferPos;
                            state = ((state << 1) & 7) | 1;
                            bufferPos++;
                            continue;
                        }
                    }
                }
                prevMask = bufferPos;
                // An operand whose top byte is 0x00 or 0xFF is treated as a converted address.
                if (Test86MSByte(data[p + 4]))
                {
                    uint src = (uint)data[p + 4] << 24 | (uint)data[p + 3] << 16 | (uint)data[p + 2] << 8 | data[p + 1];
                    uint dest;
                    while (true)
                    {
                        // Subtracting the position just past the instruction turns the stored
                        // address back into a relative displacement.
                        dest = src - (ip + (uint)bufferPos);
                        if (state == 0) break;
                        int index = BitNumber[state] * 8;
                        byte b = (byte)(dest >> (24 - index));
                        if (!Test86MSByte(b)) break;
                        src = dest ^ ((1u << (32 - index)) - 1);
                    }
                    // The top byte is rebuilt from bit 24: 0x00 when the bit is clear, 0xFF when
                    // it is set.
                    data[p + 4] = (byte)~(((dest >> 24) & 1) - 1);
                    data[p + 3] = (byte)(dest >> 16);
                    data[p + 2] = (byte)(dest >> 8);
                    data[p + 1] = (byte)dest;
                    bufferPos += 5;
                }
                else
                {
                    state = ((state << 1) & 7) | 1;
                    bufferPos++;
                }
            }
            long tail = bufferPos - prevMask;
            // The state carries over to the next call. It is cleared when the last E8 or E9 lies
            // more than 3 bytes before the stop point.
            this.state = tail > 3 ? 0 : (state << (int)(tail - 1)) & 7;
            return bufferPos;
        }
    }
}
