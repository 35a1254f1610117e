namespace Melbenex.Tama.Compiler {
  /// <summary>
  /// A place in a file, such as an instruction of a method or a line of its source.
  /// </summary>
  interface ILocation {
    /// <summary>
    /// The file that holds the location.
    /// </summary>
    string FileName { get; }
  }
}
