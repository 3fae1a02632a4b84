using System;

namespace NortaRo
{
    // Constructors of the carvers that had none: each gets its scanner and start block and its
    // zeroed native work block (the size its state encoding copies); the other fields start at
    // their defaults.
    internal partial class DeepFLV
    {
        public unsafe DeepFLV(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_member = (byte*)Module1.@new((ulong)DeepFLVBlockSize);
            new Span<byte>(m_member, DeepFLVBlockSize).Clear();
        }
    }

    internal partial class DeepJPG
    {
        public unsafe DeepJPG(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_jpg_block = (byte*)Module1.@new((ulong)DeepJPGBlockSize);
            new Span<byte>(m_jpg_block, DeepJPGBlockSize).Clear();
        }
    }

    internal partial class DeepLHA
    {
        public unsafe DeepLHA(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_lha_entry = (byte*)Module1.@new((ulong)DeepLHAHeaderSize);
            new Span<byte>(m_lha_entry, DeepLHAHeaderSize).Clear();
        }
    }

    internal partial class DeepMID
    {
        public unsafe DeepMID(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_atom = (byte*)Module1.@new((ulong)DeepMIDBlockSize);
            new Span<byte>(m_atom, DeepMIDBlockSize).Clear();
        }
    }

    internal partial class DeepMLV
    {
        public unsafe DeepMLV(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_atom = (byte*)Module1.@new((ulong)DeepMLVBlockSize);
            new Span<byte>(m_atom, DeepMLVBlockSize).Clear();
        }
    }

    internal partial class DeepOGG
    {
        public unsafe DeepOGG(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_block = (byte*)Module1.@new((ulong)DeepOGGBlockSize);
            new Span<byte>(m_block, DeepOGGBlockSize).Clear();
        }
    }

    internal partial class DeepPDF
    {
        public unsafe DeepPDF(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
        }
    }

    internal partial class DeepPSD
    {
        public unsafe DeepPSD(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_psd_block = (byte*)Module1.@new((ulong)DeepPSDBlockSize);
            new Span<byte>(m_psd_block, DeepPSDBlockSize).Clear();
        }
    }

    internal partial class DeepPTX
    {
        public unsafe DeepPTX(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_block = (byte*)Module1.@new((ulong)DeepPTXBlockSize);
            new Span<byte>(m_block, DeepPTXBlockSize).Clear();
        }
    }

    internal partial class DeepR3D
    {
        public unsafe DeepR3D(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_block = (byte*)Module1.@new((ulong)DeepR3DBlockSize);
            new Span<byte>(m_block, DeepR3DBlockSize).Clear();
        }
    }

    internal partial class DeepRAR
    {
        public unsafe DeepRAR(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_rar_block = (byte*)Module1.@new((ulong)DeepRARBlockSize);
            new Span<byte>(m_rar_block, DeepRARBlockSize).Clear();
        }
    }

    internal partial class DeepVP6
    {
        public unsafe DeepVP6(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_block = (byte*)Module1.@new((ulong)DeepVP6BlockSize);
            new Span<byte>(m_block, DeepVP6BlockSize).Clear();
        }
    }

    internal partial class DeepXCF
    {
        public unsafe DeepXCF(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_block = (byte*)Module1.@new((ulong)DeepXCFBlockSize);
            new Span<byte>(m_block, DeepXCFBlockSize).Clear();
        }
    }

    internal partial class DeepZPR
    {
        public unsafe DeepZPR(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_block = (byte*)Module1.@new((ulong)DeepZPRBlockSize);
            new Span<byte>(m_block, DeepZPRBlockSize).Clear();
            m_parse_state = ZprParseState.ZPR_HEADER;
        }
    }

    internal partial class DeepMOV
    {
        public unsafe DeepMOV(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_atom = (byte*)Module1.@new((ulong)DeepMOVBlockSize);
            new Span<byte>(m_atom, DeepMOVBlockSize).Clear();
            m_movMetaProperties = new System.Collections.Generic.Dictionary<string, string>();
        }
    }

    internal partial class DeepMPG
    {
        public unsafe DeepMPG(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_block = (byte*)Module1.@new((ulong)DeepMPGBlockSize);
            new Span<byte>(m_block, DeepMPGBlockSize).Clear();
        }
    }

    internal partial class DeepMOV
    {
        /// <summary>
        /// Takes one metadata pair into metaData: a new key is added, and of two values for the
        /// same key the longer one stays.
        /// </summary>
        private void mergeMetaData(System.Collections.Generic.KeyValuePair<string, string> pair, System.Collections.Generic.Dictionary<string, string> metaData)
        {
            if (string.IsNullOrEmpty(pair.Value))
            {
                return;
            }
            if (!metaData.TryGetValue(pair.Key, out string current) || current == null || current.Length < pair.Value.Length)
            {
                metaData[pair.Key] = pair.Value;
            }
        }
    }

    internal partial class DeepASF
    {
        public unsafe DeepASF(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_asf_block = (byte*)Module1.@new((ulong)DeepASFBlockSize);
            new Span<byte>(m_asf_block, DeepASFBlockSize).Clear();
        }
    }

    internal partial class DeepBKF
    {
        public unsafe DeepBKF(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_atom = (byte*)Module1.@new((ulong)DeepBKFBlockSize);
            new Span<byte>(m_atom, DeepBKFBlockSize).Clear();
        }
    }

    internal partial class DeepDV
    {
        public unsafe DeepDV(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            m_dv_block = (byte*)Module1.@new((ulong)DeepDVBlockSize);
            new Span<byte>(m_dv_block, DeepDVBlockSize).Clear();
        }
    }

}
