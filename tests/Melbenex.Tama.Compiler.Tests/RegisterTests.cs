/*
 * Tests how register accesses are encoded: with an ESI dictionary file beside the assembly, with
 * one embedded in the layout assembly as a resource, or with none. With a dictionary each access
 * names an object index and sub-index; without one it uses the register's byte offset divided by
 * 4. Accesses reduces a listing to one line per register access, its comment followed by its
 * arguments in hex, so each test compares a whole list of strings.
 */
using System.IO;
using System.Linq;
using System.Resources;
using Microsoft.CodeAnalysis;
using Xunit;

namespace Melbenex.Tama.Compiler.Tests {
  public class RegisterTests {
    /// <summary>
    /// Reads and writes every kind of register of the layout.
    /// </summary>
    const string Program = @"
using Melbenex.Tama.Vmid5;
namespace Demo {
  [Tama]
  public static class Regs {
    [TamaTask(Task.Cyclic)]
    public static void Cycle() {
      Drive.Speed = Drive.Axis2.Motion.Position;
      Drive.Axis1.Motion.Position = 5;
      Drive.Speed = Drive.Axis1.Motion.Limits.Upper.Max;
      int i = 2;
      Drive.Table[i] = Drive.Table[1] + Drive.Table.Length;
      Drive.Speed = (int)Drive.Status.Mode;
    }
  }
}";

    /// <summary>
    /// The ESI dictionary of layout 7: Status is left out unless <paramref name="withStatus"/>.
    /// </summary>
    static string Dictionary(bool withStatus = true) => @"<?xml version=""1.0"" encoding=""utf-8""?>
<Dictionary>
  <DataTypes>
    <DataType><Name>UDINT</Name><BitSize>32</BitSize></DataType>
    <DataType>
      <Name>DT2001</Name>
      <SubItem><SubIdx>0</SubIdx><Name>SubIndex 000</Name><Type>USINT</Type></SubItem>
      <SubItem><SubIdx>#x05</SubIdx><Name>Position</Name><Type>UDINT</Type></SubItem>
      <SubItem><SubIdx>#x06</SubIdx><Name>Limits_Upper_Max</Name><Type>UDINT</Type></SubItem>
    </DataType>
  </DataTypes>
  <Objects>
    <Object><Index>#x2000</Index><Name>Speed</Name><Type>UDINT</Type></Object>
    <Object><Index>#x2001</Index><Name>Motion</Name><Type>DT2001</Type><Xml><Tam><Ancestry name=""Axis1"" usage=""axis"" /></Tam></Xml></Object>
    <Object><Index>#x2010</Index><Name>Table</Name><Type>UDINT</Type></Object>" + (withStatus ? @"
    <Object><Index>#x2030</Index><Name>Status</Name><Type>UDINT</Type></Object>" : "") + @"
  </Objects>
</Dictionary>";

    /// <summary>
    /// The operand of each register access, by its comment.
    /// </summary>
    static string[] Accesses(TamaBuild.Result result) {
      // A fault would leave no listing to parse, so errors are checked first.
      Assert.Empty(result.Errors);
      var listing = new Listing(result.Listing, result.Binary);
      // Register operations are found by "reg" in their mnemonic; ldi is counted with them.
      // Arguments are printed as lowercase hex without "0x".
      return listing.Operations.Where(o => o.Mnemonic.Contains("reg") || o.Mnemonic == "ldi")
        .Select(o => o.Comment + " " + string.Join(" ", o.Arguments.Select(a => a.ToString("x")))).ToArray();
    }

    [Fact]
    public void DictionaryBesideTheLayoutGivesTheEsiIndices() {
      var folder = Directory.CreateTempSubdirectory("tama").FullName;
      // The file name carries the RLID of the layout, 7.
      File.WriteAllText(Path.Combine(folder, "EsiDict.7.xml"), Dictionary());
      var result = TamaBuild.Run(TamaBuild.CompileProgram(Program, folder: folder));

      Assert.Contains("# Target register layout (RLID): 0x00000007", result.Listing);
      // An operand is the object index shifted left 8 bits plus the sub-index: Axis2 gives 0x2001
      // + 0x800 = 0x2801, and sub-index 5 makes 0x280105; Speed, a plain object, gives 0x200000.
      Assert.Equal(new[] {
        // Axis 2 is the first axis' object plus 0x800, with the sub-item of its data type.
        "get Drive.Axis2.Motion.Position : Int32 280105",
        "set Drive.Speed : Int32 200000",
        "set Drive.Axis1.Motion.Position : Int32 200105",
        // Members nested below an object are joined, outermost first, into its sub-item's name.
        "get Drive.Axis1.Motion.Limits.Upper.Max : Int32 200106",
        "set Drive.Speed : Int32 200000",
        // A register array: its length, then elements from sub-index 1; Length is sub-index 0.
        "get Drive.Table[TOS] : Int32 4 201001",
        "load length of Drive.Table : int 201000",
        "set Drive.Table[TOS] : Int32 4 201001",
        "get Drive.Status : Status 203000",
        "set Drive.Speed : Int32 200000",
      }, Accesses(result));
    }

    [Fact]
    public void EmbeddedDictionaryIsUsedWhenNoFileIsBeside() {
      var resources = new MemoryStream();
      using (var writer = new ResourceWriter(resources)) {
        // The dictionaries of other layouts are passed over.
        foreach (var other in new[] { "EsiDict_6", "EsiDict_8", "EsiDict_70" })
          writer.AddResource(other, System.Text.Encoding.UTF8.GetBytes(Dictionary().Replace("#x2001", "#x3001")));
        writer.AddResource("EsiDict_7", System.Text.Encoding.UTF8.GetBytes(Dictionary()));
      }
      var bytes = resources.ToArray();
      var layout = TamaBuild.Compile("Layout", new[] { TamaBuild.Layout.Replace("ALIGNMENT", "4") },
        resources: new[] { new ResourceDescription("Layout.Registers.resources", () => new MemoryStream(bytes), true) });
      // The program is built in the layout's folder, where no dictionary file lies, so only the
      // embedded resource can supply the indices.
      var program = TamaBuild.Compile("Prog", new[] { Program }, folder: Path.GetDirectoryName(layout), references: new[] { layout });

      Assert.Contains("get Drive.Axis2.Motion.Position : Int32 280105", Accesses(TamaBuild.Run(program)));
    }

    [Fact]
    public void WithoutDictionaryTheWordOffsetsAreUsed() {
      Assert.Equal(new[] {
        // Offsets are bytes / 4: Axis2 0x140, Motion 0x10, Position 4; stores use the shadow offsets.
        "get Drive.Axis2.Motion.Position : Int32 55",
        "set Drive.Speed : Int32 4",
        "set Drive.Axis1.Motion.Position : Int32 85",
        "get Drive.Axis1.Motion.Limits.Upper.Max : Int32 52",
        "set Drive.Speed : Int32 4",
        "get Drive.Table[TOS] : Int32 4 100",
        "load length of Drive.Table : int 4",
        "set Drive.Table[TOS] : Int32 4 140",
        "get Drive.Status : Status 8",
        "set Drive.Speed : Int32 4",
      }, Accesses(TamaBuild.Run(TamaBuild.CompileProgram(Program))));
    }

    [Fact]
    public void RegisterMissingFromTheDictionaryIsNamed() {
      var folder = Directory.CreateTempSubdirectory("tama").FullName;
      // The dictionary lacks Status, which the program reads, so its lookup fails.
      File.WriteAllText(Path.Combine(folder, "EsiDict.7.xml"), Dictionary(withStatus: false));
      var result = TamaBuild.Run(TamaBuild.CompileProgram(Program, folder: folder));

      var error = Assert.Single(result.Errors);
      Assert.Equal("TAMAC0008", result.Codes.Single());
      Assert.Contains("Status not found in ESI dictionary.", error.Message);
      // A missing register is an error: no binary is written.
      Assert.Empty(result.Assemblies);
    }

    [Fact]
    public void TwoRegisterLayoutsInOneProgramAreRejected() {
      // A second class with its own register layout, RLID 8, beside the one TamaBuild supplies
      // must draw TAMAC0007.
      var result = TamaBuild.Run(TamaBuild.CompileProgram(@"
using Melbenex.Tama.Registers;
using Melbenex.Tama.Vmid5;
namespace Demo {
  [TamaRegisterLayout(8)]
  public class Other { public static extern int Torque { [TamaRegisterLoad(Offset = 0)] get; } }
  [Tama] public static class P { [TamaTask(Task.Cyclic)] public static void C() { Drive.Speed = Other.Torque; } }
}"));

      Assert.Contains("TAMAC0007", result.Codes);
    }
  }
}
