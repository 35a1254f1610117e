using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Melbenex.Tama.Vmid5.Compiler;
using Xunit;

namespace Melbenex.Tama.Compiler.Tests {
  /// <summary>
  /// The operations of a listing, checked word by word against the binary.
  /// </summary>
  sealed class Listing {
    internal sealed record Operation(uint Offset, string Mnemonic, uint[] Arguments, string Comment);

    internal const int HeaderWords = 11;

    internal List<Operation> Operations { get; } = new List<Operation>();

    /// <summary>
    /// The header words: magic, VMID, RLID, static field size, stack size, init entry and stack,
    /// then entry and stack per task.
    /// </summary>
    internal uint[] Header { get; }

    internal Listing(string listing, byte[] binary) {
      foreach (var line in listing.Split('\n').Where(l => l.StartsWith("0x", StringComparison.Ordinal))) {
        var comment = line.IndexOf('#');
        var words = line.Substring(0, comment).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Operations.Add(new Operation(Hex(words[0]), words[1], words.Skip(2).Select(Hex).ToArray(), line.Substring(comment + 1).Trim()));
      }
      // A switch lists its case targets on the next line, as further arguments.
      var lines = listing.Split('\n');
      for (var i = 0; i < lines.Length; i++) {
        if (lines[i].TrimStart().StartsWith("(", StringComparison.Ordinal)) {
          var @switch = Operations.Single(o => o.Mnemonic == "switch");
          Operations[Operations.IndexOf(@switch)] = @switch with {
            Arguments = @switch.Arguments.Concat(lines[i].Trim(' ', '(', ')', '\r').Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Hex)).ToArray()
          };
        }
      }
      Header = Enumerable.Range(0, HeaderWords).Select(i => BitConverter.ToUInt32(binary, 4 * i)).ToArray();
      var body = binary.AsSpan(0, binary.Length - 16).ToArray();
      Assert.Equal(MD5.HashData(body), binary.Skip(body.Length).ToArray());
      var code = Enumerable.Range(0, body.Length / 4 - HeaderWords).Select(i => BitConverter.ToUInt32(body, 4 * (HeaderWords + i))).ToArray();
      var offset = 0U;
      foreach (var operation in Operations) {
        Assert.Equal(offset, operation.Offset);
        Assert.Equal(Codes[operation.Mnemonic], code[offset]);
        Assert.Equal(operation.Arguments, code.Skip((int)offset + 1).Take(operation.Arguments.Length));
        offset += 1 + (uint)operation.Arguments.Length;
      }
      Assert.Equal(code.Length, (int)offset);
    }

    static uint Hex(string word) => uint.Parse(word.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// <summary>
    /// The operation code of each mnemonic as the listing shows it.
    /// </summary>
    static readonly Dictionary<string, uint> Codes = typeof(TamaOperationCode).GetFields(BindingFlags.Public | BindingFlags.Static)
      .GroupBy(f => f.GetCustomAttribute<OperationCodeAttribute>().Name.Replace('_', '.'))
      .ToDictionary(g => g.Key, g => (uint)(TamaOperationCode)g.First().GetValue(null));

    internal Operation At(uint offset) => Operations.Single(o => o.Offset == offset);

    internal IEnumerable<Operation> Named(string mnemonic) => Operations.Where(o => o.Mnemonic == mnemonic);
  }
}
