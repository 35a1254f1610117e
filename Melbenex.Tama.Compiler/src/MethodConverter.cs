/*
 * Translates one CIL method into Tama VM instructions by walking its definition, parameters,
 * locals and operations with the base metadata visitor. All the work runs inside the constructor.
 * It registers the method, records each parameter and local with a slot offset and size, and lets
 * the stack simulator pre-scan the body. Each operation is then mapped, using the simulated
 * evaluation stack before it, to generator emissions. Calls convert their callees on first use by
 * building nested converters, so conversion proceeds depth-first through the call graph. Callers
 * then read LocalsSize, LocalsOnlySize, MaximalStackSize and MethodLocation to emit call and
 * allocation instructions.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection.Metadata;
using System.Text.RegularExpressions;
using Melbenex.Tama.Vmid5;
using static System.FormattableString;

namespace Melbenex.Tama.Compiler {

	using Errors;
	using FrontendModel;
	using Vmid5.Compiler;

	/// <summary>
	/// Each instance converts exactly one method and is finished once its constructor returns. Its
	/// size properties are then read by the converters of the methods that call it.
	/// </summary>
	sealed class MethodConverter : BaseMetadataVisitor {

		/// <summary>
		/// Shared with the program converter, so every nested converter emits into the same
		/// generator. PushMethod and PopMethod bracket each method's output and nest for callees
		/// converted mid-body.
		/// </summary>
		readonly TamaInstructionGenerator _generator;
		readonly StackSimulator _stackSimulator;
		/// <summary>
		/// Key is the slot offset within the frame and Value the size in slots. Offsets are taken
		/// from the running LocalsSize when the parameter is visited, so for instance methods they
		/// start after the reserved slot 0 for this.
		/// </summary>
		readonly IDictionary<IParameterDefinition, KeyValuePair<uint, uint>> _parameters = new Dictionary<IParameterDefinition, KeyValuePair<uint, uint>>();
		/// <summary>
		/// Same pair layout as the parameter map. Each local's offset continues from whatever
		/// LocalsSize had reached when it was visited.
		/// </summary>
		readonly IDictionary<ILocalDefinition, KeyValuePair<uint, uint>> _locals = new Dictionary<ILocalDefinition, KeyValuePair<uint, uint>>();
		readonly ITamaPlatformType _types;
		readonly bool _isEntryPoint;
		readonly IMethodDefinition _method;
		/// <summary>
		/// Simulated evaluation stack before the operation being visited, replaced at the start of
		/// each Visit(IOperation). Items are type references or register slots, and the pop helpers
		/// remove items from it as operands are consumed.
		/// </summary>
		Stack<object> _currentStack;

		public MethodConverter(MsilToTamaConverter programConverter, IMethodReference methodReference, bool isEntryPoint) {
			// Without this the visitor would stop at the method signature and never reach locals
			// or operations.
			TraverseIntoMethodBodies = true;
			ProgramConverter = programConverter;
			_method = methodReference.ResolvedMethod;
			// The method is registered as in progress before its body is visited. A recursive call
			// back into it is then found by FindConverter instead of building another converter.
			ProgramConverter.EnterMethod(_method);
			_generator = ProgramConverter.Generator;
			_types = programConverter.Host.PlatformType;
			_isEntryPoint = isEntryPoint;
			// The simulator is handed this converter, and its substitutes are later processed
			// through it.
			_stackSimulator = new StackSimulator(this);
			// Everything above must be assigned before this call, because the visit uses the
			// generator, the platform types and the simulator. Accept enters
			// Visit(IMethodDefinition), which drives the rest.
			_method.Accept(this);
			// MaximalStackSize may already hold the largest callee maximum, raised in ProcessCall
			// during the visit. Example: callee maximum 10, simulated depth 4, locals 3 gives 10 +
			// 4 + 3 + 2 = 19.
			MaximalStackSize += _stackSimulator.MaxStackSize + LocalsOnlySize + 2;
			// Called last, with the finished converter, so later lookups for this method find it
			// complete instead of in progress.
			ProgramConverter.LeaveMethod(_method, this);
		}

		/// <summary>
		/// Gets the transitive base types of a given type, starting from the direct base class.
		/// </summary>
		/// <param name="type">Type to get the base types from.</param>
		/// <returns>Base types of the given type from most to least derived.</returns>
		static IEnumerable<ITypeDefinition> GetBaseTypesTransitive(ITypeDefinition type) {
			// The cursor starts at the type itself, but only its ancestors are yielded because the
			// loop steps to the base class first.
			var baseType = type;
			for (;;) {
				baseType = baseType.GetBaseClass();
				// The walk ends at the first type that has no base class; the iterator is lazy, so
				// nothing runs until it is enumerated.
				if (baseType is null) {
					break;
				}
				yield return baseType;
			}
		}

		/// <summary>
		/// The owning whole-program converter, shared by every nested converter. It provides the
		/// generator, the host and error reporting.
		/// </summary>
		public MsilToTamaConverter ProgramConverter { get; }

		/// <summary>
		/// The overall size of all locals and parameters (except for the home address).
		/// </summary>
		public uint LocalsSize { get; private set; }

		/// <summary>
		/// The overall size of all locals (except for the home address).
		/// </summary>
		public uint LocalsOnlySize { get; private set; }

		/// <summary>
		/// The maximal overall stack-size used during this method's execution.
		/// </summary>
		public uint MaximalStackSize { get; private set; }

		/// <summary>
		/// Location of the first operation of the method body.
		/// </summary>
		public IILLocation MethodLocation { get; private set; }

		/// <summary>
		/// Turns a branch offset relative to source into the location of the target operation, as
		/// resolved by the simulator. If no target operation exists it throws NotSupportedException
		/// instead of reporting an error.
		/// </summary>
		IILLocation GetTargetLocation(IILLocation source, int offset) {
			var location = _stackSimulator.GetTargetOperation(source, offset)?.Location;
			if (location == null) {
				throw new NotSupportedException();
			}
			return location;
		}

		/// <summary>
		/// Returns the raw top item, which may be a type reference or a register slot. On an empty
		/// stack it reports IllegalMsil as a secondary error and returns null so conversion can go
		/// on.
		/// </summary>
		object PopEvalStackRaw(IILLocation location) {
			if (_currentStack.Count > 0) {
				return _currentStack.Pop();
			}

			ReportSecondaryError(location, ErrorCode.IllegalMsil);
			return null;
		}

		/// <summary>
		/// Typed pop: a register slot, a null from an empty stack or any other non-type item yields
		/// null after an IllegalMsil report.
		/// </summary>
		ITypeReference PopEvalStack(IILLocation location) {
			var result = PopEvalStackRaw(location) as ITypeReference;
			if (result == null) {
				ReportSecondaryError(location, ErrorCode.IllegalMsil);
				return null;
			}
			return result;
		}

		/// <summary>
		/// table is a multi-dimensional array with one dimension per operand, indexed by each
		/// operand's CLR stack type. Its cell gives the result kind. For a binary operation
		/// types[0] is the top (second) operand and types[1] the deeper (first) one. Example: two
		/// Int32 operands index cell [Int32, Int32]; for Add that cell holds Int32, so resultType
		/// becomes SystemInt32.
		/// </summary>
		ClrOperandStackType Evaluate(IILLocation location, Array table, out ITypeReference resultType) {
			var types = new ITypeReference[table.Rank];
			var indices = new int[table.Rank];
			for (var i = 0; i < types.Length; i++) {
				types[i] = PopEvalStack(location);
				// The enum value serves directly as the array index for that dimension.
				indices[i] = (int)ClrHelper.ClrOperandStackTypeFor(types[i]);
			}
			var entry = (ClrOperandStackType)table.GetValue(indices);
			switch (entry) {
				case ClrOperandStackType.Int32:
					resultType = _types.SystemInt32;
					break;
				case ClrOperandStackType.Int64:
					// An Int64 result is reported, yet a type is still produced so the caller's
					// switch can proceed.
					ReportError(location, ErrorCode.UnsupportedWidth);
					resultType = _types.SystemInt64;
					break;
				case ClrOperandStackType.NativeInt:
					resultType = _types.SystemIntPtr;
					break;
				case ClrOperandStackType.Reference:
					ReportError(location, ErrorCode.InternalError, "Operation not supported with reference types.");
					resultType = null;
					break;
				case ClrOperandStackType.Float:
					// For floating results the deeper operand's type is kept, which lets
					// ProcessOperation tell float32 from float64.
					resultType = types[types.Length - 1];
					break;
				case ClrOperandStackType.Pointer:
					resultType = types[types.Length - 1];
					break;
				default:
					ReportError(location, ErrorCode.IllegalMsil);
					resultType = null;
					break;
			}
			// The kind is returned even after an error, and callers branch on it.
			return entry;
		}

		/// <summary>
		/// Returns the appropriate <see cref="TamaOperationCode"/> for a CIL method.
		/// </summary>
		/// <remarks>
		/// The known easy methods map to the built-in operation codes of the Tama VM.
		/// </remarks>
		TamaOperationCode GetBuiltInOperation(IMethodReference method) {
			// RawCode doubles as the "not built in" marker that ProcessCall tests for.
			var result = TamaOperationCode.RawCode;
			// Check for easier compilation and faster execution of known methods.
			foreach (var attribute in method.ResolvedMethod.Attributes) {
				// Only the first matching attribute counts, and its first argument is read as the
				// opcode value.
				if (Equals(attribute.Type, _types.TamaBuiltInMethodAttribute)) {
					result = (TamaOperationCode)attribute.Arguments.First();
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Emits a load or store of a parameter slot. One-slot parameters use the short form with
		/// the offset; wider ones use the multi form with size then offset. Example: a double
		/// parameter at offset 2 becomes MultiLocalLoad 2, 2.
		/// </summary>
		void EmitParam(IOperation operation, bool store) {
			var parameter = operation.Value as IParameterDefinition;
			if (parameter == null) {
				// With no parameter definition, the only accepted case is ldarg.0 in an instance
				// method, which reads this from slot 0.
				if (operation.OperationCode == ILOpCode.Ldarg_0 && !_method.IsStatic) {
					_generator.Emit(TamaOperationCode.LocalLoad, operation.Location, Invariant($"load this : {_method.ContainingType.Name}"), 0);
					return;
				}
				ReportError(operation.Location, ErrorCode.InternalError, $"Parameter definition not present.");
				return;
			}
			var action = store ? "store" : "load";
			var comment = Invariant($"{action} {parameter.Index}th argument {parameter.Name} : {parameter.Type.Name}{(parameter.IsByReference ? "*" : string.Empty)}");
			var operationShort = store ? TamaOperationCode.LocalStore : TamaOperationCode.LocalLoad;
			var operationLong = store ? TamaOperationCode.MultiLocalStore : TamaOperationCode.MultiLocalLoad;
			// An unknown parameter is reported and comes back as offset 0, size 0, which then
			// takes the multi form with size 0.
			GetOffsetAndSizeOf(parameter, out var offset, out var size);
			if (size == 1) {
				_generator.Emit(operationShort, operation.Location, comment, offset);
			} else {
				_generator.Emit(operationLong, operation.Location, comment, size, offset);
			}
		}

		/// <summary>
		/// Emits a load or store for a local. The slot form mirrors EmitParam, while a local the
		/// simulator placed in a register slot becomes a RawCode entry whose comment names the
		/// register dereference.
		/// </summary>
		void EmitLocal(IOperation operation, bool store) {
			var local = (ILocalDefinition)operation.Value;
			var name = ProgramConverter.Host.SourceLocationProvider.GetSourceNameFor(local, out _);
			var action = store ? "store" : "load";
			// A non-null result means the local lives in a register slot rather than in the frame.
			var register = _stackSimulator.GetRegisterSlotFromLocal(local);
			var location = operation.Location;
			if (register == null) {
				var comment = Invariant($"{action} local variable {name} : {local.Type.Name}{(local.IsReference ? "*" : string.Empty)}");
				var operationShort = store ? TamaOperationCode.LocalStore : TamaOperationCode.LocalLoad;
				var operationLong = store ? TamaOperationCode.MultiLocalStore : TamaOperationCode.MultiLocalLoad;
				GetOffsetAndSizeOf(local, out var offset, out var size);
				if (size == 1) {
					_generator.Emit(operationShort, location, comment, offset);
				} else {
					_generator.Emit(operationLong, location, comment, size, offset);
				}
			} else {
				_generator.Emit(TamaOperationCode.RawCode, location, Invariant($"{action} {register.Dereference} from {name}"));
			}
		}

		/// <summary>
		/// The type only feeds the comment; the opcode alone decides what is emitted, and it
		/// defaults to the one-slot DereferenceAtom.
		/// </summary>
		void EmitLoadIndirect(IOperation operation, ITypeReference type, TamaOperationCode tamaOperationCode) {
			_generator.Emit(tamaOperationCode, operation.Location, Invariant($"load value at address : {type.Name}"));
		}

		void EmitLoadIndirect(IOperation operation, ITypeReference type) {
			EmitLoadIndirect(operation, type, TamaOperationCode.DereferenceAtom);
		}

		/// <summary>
		/// type may be null because stind.ref passes whatever was popped, hence the
		/// null-conditional in the comment.
		/// </summary>
		void EmitStoreIndirect(IOperation operation, ITypeReference type, TamaOperationCode tamaOperationCode) {
			_generator.Emit(tamaOperationCode, operation.Location, Invariant($"store value at address : {type?.Name}"));
		}

		void EmitStoreIndirect(IOperation operation, ITypeReference type) {
			EmitStoreIndirect(operation, type, TamaOperationCode.StoreAtom);
		}

		/// <summary>
		/// operation.Value holds the branch offset as an int. Resolving it through
		/// GetTargetLocation can throw when no target exists.
		/// </summary>
		void EmitBranch(IOperation operation, TamaOperationCode tamaOperationCode, string comment) {
			_generator.EmitJump(tamaOperationCode, operation.Location, GetTargetLocation(operation.Location, (int)(operation.Value)), comment);
		}

		/// <summary>
		/// Pops only the top operand. Float64 selects the double code and every other type, float32
		/// included, selects the integer code.
		/// </summary>
		TamaOperationCode ChooseCodeFromOperandType(IOperation operation, TamaOperationCode tamaOperationCode, TamaOperationCode tamaOperationDoubleCode) {
			var operandType = PopEvalStack(operation.Location);
			return Equals(operandType, _types.SystemFloat64) ? tamaOperationDoubleCode : tamaOperationCode;
		}

		void EmitBranch(IOperation operation, TamaOperationCode tamaOperationCode, TamaOperationCode tamaOperationDoubleCode, string comment) {
			EmitBranch(operation, ChooseCodeFromOperandType(operation, tamaOperationCode, tamaOperationDoubleCode), comment);
		}

		/// <summary>
		/// Chooses the variant from the top operand's type alone. Int32, native int, references and
		/// pointers take the integer code; floats take the float code for float32 and the double
		/// code otherwise. isBranch decides between a jump and a plain compare.
		/// </summary>
		void ProcessComparison(IOperation operation, TamaOperationCode intOpcode, TamaOperationCode floatOpcode, TamaOperationCode doubleOpcode, string comment, bool isBranch) {
			var operandType = PopEvalStack(operation.Location);
			switch (ClrHelper.ClrOperandStackTypeFor(operandType)) {
				case ClrOperandStackType.Int32:
				case ClrOperandStackType.NativeInt:
				case ClrOperandStackType.Reference:
				case ClrOperandStackType.Pointer:
					if (isBranch) {
						EmitBranch(operation, intOpcode, comment);
					}
					else {
						_generator.Emit(intOpcode, operation.Location, comment);
					}
					return;
				case ClrOperandStackType.Float:
					var code = Equals(operandType, _types.SystemFloat32) ? floatOpcode : doubleOpcode;
					if (isBranch) {
						EmitBranch(operation, code, comment);
					}
					else {
						_generator.Emit(code, operation.Location, comment);
					}
					return;
				// Int64 and object operands return here without emitting an instruction or
				// reporting an error.
				case ClrOperandStackType.Int64:
				case ClrOperandStackType.Object:
				default:
					return;
			}
		}

		/// <summary>
		/// Evaluate pops the operands and classifies the result. Int32 and native int emit the
		/// integer code, references and pointers reuse it with a "pointer" comment, and floats pick
		/// the float or double code. Int64 reports UnsupportedWidth, and Object emits nothing.
		/// </summary>
		void ProcessOperation(IILLocation location, string comment, Array table, TamaOperationCode integerOpcode, TamaOperationCode floatOpcode, TamaOperationCode doubleOpcode) {
			var stackType = Evaluate(location, table, out var resultType);
			switch (stackType) {
				case ClrOperandStackType.Int32:
				case ClrOperandStackType.NativeInt:
					_generator.Emit(integerOpcode, location, $"integer {comment}");
					break;
				case ClrOperandStackType.Int64:
					ReportError(location, ErrorCode.UnsupportedWidth);
					break;
				case ClrOperandStackType.Float:
					// A None float code marks an integer-only operation, so float operands are
					// reported as IllegalMsil here.
					if (floatOpcode == TamaOperationCode.None) {
						ReportError(location, ErrorCode.IllegalMsil);
					} else {
						TamaOperationCode code;
						string prefix;
						// Any floating result type other than float32 is treated as double.
						if (Equals(resultType, _types.SystemFloat32)) {
							code = floatOpcode;
							prefix = "float";
						} else {
							code = doubleOpcode;
							prefix = "double";
						}
						_generator.Emit(code, location, $"{prefix} {comment}");
					}
					break;
				case ClrOperandStackType.Reference:
				case ClrOperandStackType.Pointer:
					_generator.Emit(integerOpcode, location, $"pointer {comment}");
					break;
				case ClrOperandStackType.Object:
				default:
					break;
			}
		}

		/// <summary>
		/// Integer-only form used for bitwise, shift and unsigned operations; floats are rejected
		/// through the None codes.
		/// </summary>
		void ProcessOperation(IILLocation location, string comment, Array table, TamaOperationCode integerOpcode) {
			ProcessOperation(location, comment, table, integerOpcode, TamaOperationCode.None, TamaOperationCode.None);
		}

		/// <summary>
		/// Pops the source type and emits the opcode matching its kind. Callers pass RawCode for
		/// source kinds without a dedicated conversion opcode, for example int to int32 or float to
		/// float32.
		/// </summary>
		void ProcessConversion(IILLocation location, ITypeReference toType, TamaOperationCode fromIntOpcode, TamaOperationCode fromUintOpcode, TamaOperationCode fromFloatOpcode, TamaOperationCode fromDoubleOpcode) {
			var to = toType.Name;
			var fromType = PopEvalStack(location);
			if (fromType == null) {
				ReportError(location, ErrorCode.InternalError, $"convert to {to} not possible with empty stack");
				return;
			}
			var from = fromType.Name;
			// Built before enum resolution, so the comment shows the enum's own name.
			var comment = $"convert {from} to {to}";
			// Enums convert as their underlying type, so an enum over int takes the Int32 path.
			if (fromType.IsEnum) {
				fromType = fromType.ResolvedType.UnderlyingType;
			}
			switch (fromType.TypeCode) {
				case PrimitiveTypeCode.Int32: // Int32 from int and enum
				case PrimitiveTypeCode.IntPtr:
					_generator.Emit(fromIntOpcode, location, comment);
					break;
				case PrimitiveTypeCode.Float32:
					_generator.Emit(fromFloatOpcode, location, comment);
					break;
				case PrimitiveTypeCode.Float64: // Double
					_generator.Emit(fromDoubleOpcode, location, comment);
					break;
				case PrimitiveTypeCode.UInt32:
				case PrimitiveTypeCode.UIntPtr:
					_generator.Emit(fromUintOpcode, location, comment);
					break;
				// Every other type code lands here, including 64-bit values, booleans, chars and
				// 8- and 16-bit integers.
				default: // int64  uint64
					ReportError(location, ErrorCode.InternalError, $"{comment} not possible");
					break;
			}
		}

		/// <summary>
		/// Returns the converter for a callee, converting it on first use. A callee whose conversion
		/// is still in progress, or a task, is reported as re-entrant code. A callee already
		/// converted is returned unchanged.
		/// </summary>
		MethodConverter GetCalleeInfo(IILLocation callerLocation, IMethodReference callee) {
			// Returns an existing converter or null, and flags a callee whose conversion is still
			// under way.
			var info = ProgramConverter.FindConverter(callee, out var reentrant);
			// A re-entrant callee is reported, and whatever FindConverter returned is passed back
			// as is.
			if (reentrant) {
				ReportError(callerLocation, ErrorCode.ReEntrantCodeNotSupported);
			} else if (info == null) {
				// The containing type of a callee in another type is visited first, before the
				// callee is converted.
				if (!Equals(callee.ContainingType, _method.ContainingType)) {
					ProgramConverter.VisitSatelliteType(callerLocation, callee.ContainingType.ResolvedType);
				}
				// The nested converter converts the callee completely before returning, so its
				// sizes and location are ready to use.
				info = new MethodConverter(ProgramConverter, callee, false);
			}
			return info;
		}

		/// <summary>
		/// Methods marked as built-ins become a single VM opcode with no call frame; all others
		/// become a real call.
		/// </summary>
		void ProcessCall(IOperation call) {
			var callee = (IMethodReference)call.Value;
			var builtInOperation = GetBuiltInOperation(callee);
			if (builtInOperation == TamaOperationCode.RawCode) {
				ProcessCall(call.Location, callee, null);
				return;
			}
			// The comment is derived from the opcode name: a space goes before each capital, the
			// leading space is dropped, and the text is lowercased. Example: IntAdd becomes " Int
			// Add", then "Int Add", then "int add".
			_generator.Emit(builtInOperation, call.Location, Regex.Replace(builtInOperation.ToString(), "([A-Z])", " $1").Substring(1).ToLowerInvariant());
		}

		/// <summary>
		/// Size in stack slots. Primitives up to 32 bits, pointers, references, void and invalid
		/// take 1 slot; 64-bit types take 2; null counts as 1. Enums use their underlying type.
		/// Other types sum their instance fields, where reference-typed fields and fields of
		/// rootType count 1. Example: a struct with an int, a double and a string field takes 1 + 2
		/// + 1 = 4.
		/// </summary>
		static uint GetSizeOfType(ITypeReference type, ITypeReference rootType) {
			if (type == null) {
				return 1;
			}
			switch (type.TypeCode) {
				case PrimitiveTypeCode.Boolean:
				case PrimitiveTypeCode.Char:
				case PrimitiveTypeCode.Int8:
				case PrimitiveTypeCode.Float32:
				case PrimitiveTypeCode.Int16:
				case PrimitiveTypeCode.Int32:
				case PrimitiveTypeCode.IntPtr:
				case PrimitiveTypeCode.Pointer:
				case PrimitiveTypeCode.Reference:
				case PrimitiveTypeCode.UInt8:
				case PrimitiveTypeCode.UInt16:
				case PrimitiveTypeCode.UInt32:
				case PrimitiveTypeCode.UIntPtr:
				case PrimitiveTypeCode.Void:
				case PrimitiveTypeCode.Invalid:
					return 1;
				case PrimitiveTypeCode.Float64:
				case PrimitiveTypeCode.Int64:
				case PrimitiveTypeCode.UInt64:
					return 2;
				default:
					// An enum whose underlying type is the root type yields 0 rather than
					// recursing.
					if (type.IsEnum && type.ResolvedType.IsEnum) {
						if (Equals(rootType, type.ResolvedType.UnderlyingType)) {
							return 0; // avoid loop
						}
						return GetSizeOfType(type.ResolvedType.UnderlyingType);
					}
					var result = 0U;
					// Static fields are skipped because they are not part of each instance's
					// storage.
					foreach (var field in type.ResolvedType.Fields) {
						if (field.IsStatic) {
							continue;
						}
						var fieldType = field.Type;
						uint fieldSize;
						// A field of the root type counts as one slot, which stops a type from
						// being expanded inside itself.
						if (Equals(rootType, fieldType) //avoid loop
							|| fieldType.IsReferenceType) {
							fieldSize = 1;
						} else {
							fieldSize = GetSizeOfType(fieldType, rootType);
						}
						result += fieldSize;
					}
					return result;
			}
		}

		/// <summary>
		/// Starts the recursion with the type as its own root.
		/// </summary>
		internal static uint GetSizeOfType(ITypeReference type) {
			return GetSizeOfType(type, type);
		}

		/// <summary>
		/// Returns the size of the type depending on whether the type will be stored on the stack or the heap.
		/// </summary>
		/// <param name="type">The type to retrieve the size from.</param>
		/// <returns>size if reference is stored and size of type otherwise</returns>
		internal static uint GetSizeOfTypeOnStack(ITypeReference type) {
			// A value of reference type occupies one slot for the reference, however large the
			// object is. Value types take their full field size.
			if (type == null) {
				return 1;
			}
			return type.IsReferenceType ? 1 : GetSizeOfType(type);
		}

		/// <summary>
		/// Reports an error using the program converter.
		/// </summary>
		/// <seealso cref="MsilToTamaConverter.ReportTamaError(IILLocation,ErrorCode,object[])"/>
		internal void ReportError(IILLocation location, ErrorCode errorCode, params object[] args) {
			// Forwards to the program converter so that all errors of the run are gathered in one
			// place.
			ProgramConverter.ReportTamaError(location, errorCode, args);
		}

		/// <summary>
		/// Low-level information replacing an operation's exception should be reported with this method.
		/// </summary>
		/// <remarks>
		/// CIL allows circular dependencies between code structures. Since the tama (vmid 0005)
		/// VM does not provide a stack overflow detection, direct or indirect recursion, 
		/// property-backing-fields of structs or base types referencing their derived types may lead
		/// to infinite loops. Only public instance methods lead to real infinite expanded dependency
		/// chains since they contain the <c>this</c> pointer and their expansion is shared.
		/// </remarks>
		internal void ReportSecondaryError(IILLocation location, ErrorCode errorCode, params object[] args) {
			// Forwards to the program converter's secondary reporting channel.
			ProgramConverter.ReportSecondaryError(location, errorCode, args);
		}

		/// <summary>
		/// Gets the address and size of an item on the stack.
		/// </summary>
		internal void GetOffsetAndSizeOf(IParameterDefinition parameter, out uint offset, out uint size) {
			// Records come from Visit(IParameterDefinition). A missing entry is reported and
			// yields 0 and 0, which callers still emit.
			if (_parameters.TryGetValue(parameter, out var info)) {
				offset = info.Key;
				size = info.Value;
			} else {
				ProgramConverter.ReportTamaError(parameter.Location, ErrorCode.InternalError, $"Parameter not found");
				offset = 0;
				size = 0;
			}
		}

		/// <summary>
		/// Gets the address and size of an item on the stack.
		/// </summary>
		internal void GetOffsetAndSizeOf(ILocalDefinition local, out uint offset, out uint size) {
			// Records come from Visit(ILocalDefinition); on a miss the result is 0 and 0, as for
			// parameters.
			if (_locals.TryGetValue(local, out var info)) {
				offset = info.Key;
				size = info.Value;
			} else {
				ProgramConverter.ReportTamaError(local.Location, ErrorCode.InternalError, $"Local variable not found");
				offset = 0;
				size = 0;
			}
		}

		/// <summary>
		/// Entry point for simulator substitutes to emit a prepared operation in place of the
		/// original one.
		/// </summary>
		internal void Process(TamaOperation tamaOperation) {
			_generator.Emit(tamaOperation);
		}

		/// <summary>
		/// Converts the callee if needed and emits a Call carrying the callee's LocalsOnlySize and
		/// LocalsSize. Nothing is emitted when there is no converter or its MethodLocation is
		/// unset, meaning none of its operations has been visited.
		/// </summary>
		internal void ProcessCall(IILLocation location, IMethodReference callee, string comment = null) {
			var calleeInfo = GetCalleeInfo(location, callee);
			if (!(calleeInfo?.MethodLocation is null)) {
				// The caller's maximum is raised to the callee's whole maximum; the constructor
				// later adds the caller's own usage on top.
				MaximalStackSize = Math.Max(MaximalStackSize, calleeInfo.MaximalStackSize);
				_generator.EmitJump(TamaOperationCode.Call, location, calleeInfo.MethodLocation, comment ?? Invariant($"call {callee.Signature}"), calleeInfo.LocalsOnlySize, calleeInfo.LocalsSize);
			}
		}

		/// <summary>
		/// Records a local at the current LocalsSize and grows both LocalsSize and LocalsOnlySize.
		/// Example: in an instance method with one int parameter recorded first, this takes slot 0
		/// and the parameter slot 1; a double local then gets offset 2 and size 2, leaving
		/// LocalsSize 4 and LocalsOnlySize 2.
		/// </summary>
		public override void Visit(ILocalDefinition localDefinition) {
			if (HasBeenVisited(localDefinition)) {
				// PDB sharing.
				return;
			}
			uint size;
			// By-reference locals and reference-type locals hold one slot for the address or
			// reference.
			if (localDefinition.IsReference || !localDefinition.Type.IsValueType) {
				size = 1;
			} else {
				size = GetSizeOfTypeOnStack(localDefinition.Type);
				// A size of 0, for example a struct without instance fields, is reported but the
				// local is still recorded.
				if (size == 0) {
					ProgramConverter.ReportTamaError(localDefinition.Location, ErrorCode.InternalError, Invariant($"The size of type {localDefinition.Type.QualifiedName} is not known."));
				}
			}
			// Dictionary.Add throws on a duplicate key, which is why already visited locals are
			// skipped above.
			_locals.Add(localDefinition, new KeyValuePair<uint, uint>(LocalsSize, size));
			LocalsSize += size;
			LocalsOnlySize += size;
			base.Visit(localDefinition);
		}

		/// <summary>
		/// The simulator scans the whole body before any operation is visited, so stack states and
		/// substitutes exist when Visit(IOperation) asks for them.
		/// </summary>
		public override void Visit(IMethodBody methodBody) {
			_stackSimulator.Visit(methodBody);
			base.Visit(methodBody);
		}

		/// <summary>
		/// A method without a body is reported, but the visit continues.
		/// </summary>
		public override void Visit(IMethodDefinition method) {
			if (!method.HasBody) {
				ProgramConverter.ReportTamaError(_method.Location, ErrorCode.NoAbstractMethods);
				// Don't return prematurely because the body is expected.
			}
			// The Tama task for the method, if any, travels with it into the generator.
			var tamaTask = ProgramConverter.GetTamaTask(method);
			_generator.PushMethod(method, tamaTask);
			// Instance methods reserve slot 0 for this before any parameter is recorded, matching
			// the slot-0 load in EmitParam. LocalsSize counts it but LocalsOnlySize does not.
			if (!method.IsStatic) {
				++LocalsSize;
			}
			base.Visit(method);
			// Runs after all parameters and locals are recorded, so the generator receives the
			// final frame size.
			_generator.PopMethod(LocalsSize);
		}

		/// <summary>
		/// Maps one CIL operation to Tama output, unless the simulator has a substitute for it.
		/// </summary>
		public override void Visit(IOperation operation) {
			var location = operation.Location;
			// The first visited operation marks the method entry that callers jump to.
			if (MethodLocation == null) {
				MethodLocation = location;
			}
			// Pops in the cases below consume this stack to learn operand types.
			_currentStack = _stackSimulator.GetStackAt(location);
			// A substituted operation emits through its own Process and skips the opcode switch,
			// but the base visit still runs.
			if (_stackSimulator.TryGetSubstitute(location, out var operationSubstitute)) {
				operationSubstitute.Process(this);
				base.Visit(operation);
				return;
			}
			switch (operation.OperationCode) {
				// Nop keeps a RawCode entry with an empty comment at its location.
				case ILOpCode.Nop:
					_generator.Emit(TamaOperationCode.RawCode, location, string.Empty);
					break;
				case ILOpCode.Break:
					_generator.Emit(TamaOperationCode.RawCode, location, "Unsupported breakpoint");
					break;
				case ILOpCode.Ldarg_0:
				case ILOpCode.Ldarg_1:
				case ILOpCode.Ldarg_2:
				case ILOpCode.Ldarg_3:
				case ILOpCode.Ldarg_s:
				case ILOpCode.Ldarg:
					EmitParam(operation, false);
					break;
				case ILOpCode.Ldloc_0:
				case ILOpCode.Ldloc_1:
				case ILOpCode.Ldloc_2:
				case ILOpCode.Ldloc_3:
				case ILOpCode.Ldloc_s:
				case ILOpCode.Ldloc:
					EmitLocal(operation, false);
					break;
				case ILOpCode.Starg_s:
				case ILOpCode.Starg:
					EmitParam(operation, true);
					break;
				case ILOpCode.Stloc_0:
				case ILOpCode.Stloc_1:
				case ILOpCode.Stloc_2:
				case ILOpCode.Stloc_3:
				case ILOpCode.Stloc_s:
				case ILOpCode.Stloc:
					EmitLocal(operation, true);
					break;
				// Pushes the frame address of the parameter slot, not its value.
				case ILOpCode.Ldarga_s:
				case ILOpCode.Ldarga: {
					if (operation.Value is IParameterDefinition parameter) {
						GetOffsetAndSizeOf(parameter, out var offset, out _);
						_generator.Emit(TamaOperationCode.LocalReference, location, Invariant($"load home of {parameter.Index}th argument {parameter.Name} : {parameter.Type.Name}"), offset);
					} else {
						ReportError(location, ErrorCode.InternalError, $"Parameter definition not present.");
					}
					break;
				}
				case ILOpCode.Ldloca_s:
				case ILOpCode.Ldloca: {
					// Like ldarga, this pushes the frame address of the local's slot.
					var local = (ILocalDefinition)operation.Value;
					var name = ProgramConverter.Host.SourceLocationProvider.GetSourceNameFor(local, out _);
					GetOffsetAndSizeOf(local, out var offset, out _);
					_generator.Emit(TamaOperationCode.LocalReference, location, Invariant($"load home of local variable {name} : {local.Type.Name}"), offset);
					break;
				}
				// Small constants use dedicated opcodes without operands.
				case ILOpCode.Ldc_i4_m1:
					_generator.Emit(TamaOperationCode.ConstantMinusOne, location, "-1");
					break;
				case ILOpCode.Ldc_i4_0:
				// ldnull shares the zero constant, so a null reference is the value 0.
				case ILOpCode.Ldnull:
					_generator.Emit(TamaOperationCode.ConstantZero, location, "0");
					break;
				case ILOpCode.Ldc_i4_1:
					_generator.Emit(TamaOperationCode.ConstantOne, location, "1");
					break;
				case ILOpCode.Ldc_i4_2:
					_generator.Emit(TamaOperationCode.ConstantTwo, location, "2");
					break;
				case ILOpCode.Ldc_i4_3:
					_generator.Emit(TamaOperationCode.ConstantThree, location, "3");
					break;
				case ILOpCode.Ldc_i4_4:
					_generator.Emit(TamaOperationCode.ConstantFour, location, "4");
					break;
				case ILOpCode.Ldc_i4_5:
					_generator.Emit(TamaOperationCode.ConstantFive, location, "5");
					break;
				case ILOpCode.Ldc_i4_6:
					_generator.Emit(TamaOperationCode.ConstantSix, location, "6");
					break;
				case ILOpCode.Ldc_i4_7:
					_generator.Emit(TamaOperationCode.ConstantSeven, location, "7");
					break;
				case ILOpCode.Ldc_i4_8:
					_generator.Emit(TamaOperationCode.ConstantEight, location, "8");
					break;
				case ILOpCode.Ldc_i4_s:
				case ILOpCode.Ldc_i4:
					// The int is passed as its 32-bit pattern; in the default unchecked context -5
					// becomes 4294967291.
					_generator.Emit(TamaOperationCode.ConstantInt, location, ((int)operation.Value).ToString(CultureInfo.InvariantCulture), (uint)(int)operation.Value);
					break;
				case ILOpCode.Ldc_r4:
					// A float constant uses ConstantInt with the single operand from
					// PrimitiveConverter.Convert, so it takes one slot like an int.
					_generator.Emit(TamaOperationCode.ConstantInt, location, ((float)operation.Value).ToString(CultureInfo.InvariantCulture), PrimitiveConverter.Convert((float)operation.Value));
					break;
				case ILOpCode.Ldc_r8: {
					var value = PrimitiveConverter.Convert((double)operation.Value);
					// The 64-bit value is split into two operands: the low 32 bits first, then the
					// upper 32 bits.
					_generator.Emit(TamaOperationCode.ConstantDouble, location, ((double)operation.Value).ToString(CultureInfo.InvariantCulture), (uint)value, (uint)(value >> 32));
					break;
				}
				case ILOpCode.Dup: {
					// Pops the raw item so that register slots can be told apart from types. A
					// typed value is duplicated by its slot size, for example two slots for a
					// double via MultiDuplicate.
					var value = PopEvalStackRaw(location);
					if (value is ITypeReference type) {
						var size = GetSizeOfTypeOnStack(type);
						switch (size) {
							case 0:
								// should never occur
								ReportError(location, ErrorCode.IllegalMsil);
								break;
							case 1:
								_generator.Emit(TamaOperationCode.Duplicate, location, "duplicate top of stack : " + type.Name);
								break;
							default: // higher widths
								_generator.Emit(TamaOperationCode.MultiDuplicate, location, "duplicate top of stack : " + type.Name, size);
								break;
						}
					} else {
						// Register-held values are duplicated through a RawCode entry that names
						// the register dereference.
						var register = (RegisterSlot)value; // register type
						_generator.Emit(TamaOperationCode.RawCode, location, "duplicate " + register.Dereference);
					}
					break;
				}
				case ILOpCode.Pop: {
					// A null type counts as one slot, so an empty or untyped stack top still emits
					// Drop.
					var size = GetSizeOfTypeOnStack(PopEvalStack(location));
					switch (size) {
						case 0:
							// should never occur
							ReportError(location, ErrorCode.IllegalMsil);
							break;
						case 1:
							_generator.Emit(TamaOperationCode.Drop, location, "discard top of stack");
							break;
						default: // higher widths
							_generator.Emit(TamaOperationCode.MultiDrop, location, "discard top of stack", size);
							break;
					}
					break;
				}
				case ILOpCode.Call:
				case ILOpCode.Callvirt:
					ProcessCall(operation);
					break;
				case ILOpCode.Ret: {
					// The entry point ends its task with Halt instead of returning to a caller.
					if (_isEntryPoint) {
						_generator.Emit(TamaOperationCode.Halt, location, "return from Tama task routine");
						break;
					}
					var type = _method.Type;
					// The operand is the number of returned slots: 0 for void, otherwise the stack
					// size of the return type, for example 2 for double.
					_generator.Emit(TamaOperationCode.MultiReturn, location, "return from routine", Equals(type, _types.SystemVoid) ? 0u : GetSizeOfTypeOnStack(type));
					break;
				}
				case ILOpCode.Br:
				case ILOpCode.Br_s:
					EmitBranch(operation, TamaOperationCode.Jump, "branch unconditionally");
					break;
				case ILOpCode.Brfalse:
				case ILOpCode.Brfalse_s:
					EmitBranch(operation, TamaOperationCode.JumpZero, "branch if zero");
					break;
				case ILOpCode.Brtrue:
				case ILOpCode.Brtrue_s:
					EmitBranch(operation, TamaOperationCode.JumpNotZero, "branch if not zero");
					break;
				case ILOpCode.Beq:
				case ILOpCode.Beq_s:
					// Equality branches pop only the top operand; float32 operands take the
					// integer jump.
					EmitBranch(operation, TamaOperationCode.JumpEqual, TamaOperationCode.JumpEqualDouble, "branch if equal");
					break;
				case ILOpCode.Bne_un:
				case ILOpCode.Bne_un_s:
					EmitBranch(operation, TamaOperationCode.JumpNotEqual, TamaOperationCode.JumpNotEqualDouble, "branch if not equal");
					break;
				case ILOpCode.Bge:
				case ILOpCode.Bge_s:
					// Integer, float and double variants are chosen by ProcessComparison from the
					// popped operand type.
					ProcessComparison(operation, TamaOperationCode.JumpGreaterEqual, TamaOperationCode.JumpGreaterEqualFloat, TamaOperationCode.JumpGreaterEqualDouble, "branch if greater", true);
					break;
				case ILOpCode.Bge_un:
				case ILOpCode.Bge_un_s:
					// Greater-or-equal variants differ only in their integer code; signed and
					// unsigned share the float and double codes.
					ProcessComparison(operation, TamaOperationCode.JumpGreaterEqualUnsigned, TamaOperationCode.JumpGreaterEqualFloat, TamaOperationCode.JumpGreaterEqualDouble, "branch if greater or equal", true);
					break;
				case ILOpCode.Bgt:
				case ILOpCode.Bgt_s:
					ProcessComparison(operation, TamaOperationCode.JumpGreater, TamaOperationCode.JumpGreaterFloat, TamaOperationCode.JumpGreaterDouble, "branch if greater", true);
					break;
				case ILOpCode.Bgt_un:
				case ILOpCode.Bgt_un_s:
					ProcessComparison(operation, TamaOperationCode.JumpGreaterUnsigned, TamaOperationCode.JumpGreaterFloat, TamaOperationCode.JumpGreaterDouble, "branch if greater", true);
					break;
				case ILOpCode.Ble:
				case ILOpCode.Ble_s:
					ProcessComparison(operation, TamaOperationCode.JumpLessEqual, TamaOperationCode.JumpLessEqualFloat, TamaOperationCode.JumpLessEqualDouble, "branch if less than or equal", true);
					break;
				case ILOpCode.Ble_un:
				case ILOpCode.Ble_un_s:
					ProcessComparison(operation, TamaOperationCode.JumpLessEqualUnsigned, TamaOperationCode.JumpLessEqualFloat, TamaOperationCode.JumpLessEqualDouble, "branch if less than or equal", true);
					break;
				case ILOpCode.Blt:
				case ILOpCode.Blt_s:
					ProcessComparison(operation, TamaOperationCode.JumpLess, TamaOperationCode.JumpLessFloat, TamaOperationCode.JumpLessDouble, "branch if less", true);
					break;
				case ILOpCode.Blt_un:
				case ILOpCode.Blt_un_s:
					ProcessComparison(operation, TamaOperationCode.JumpLessUnsigned, TamaOperationCode.JumpLessFloat, TamaOperationCode.JumpLessDouble, "branch if less", true);
					break;
				case ILOpCode.Ceq:
					// Like beq, ceq picks the double code only for float64 operands.
					_generator.Emit(ChooseCodeFromOperandType(operation, TamaOperationCode.Equal, TamaOperationCode.EqualDouble), location, "compare if equal");
					break;
				case ILOpCode.Cgt:
					ProcessComparison(operation, TamaOperationCode.Greater, TamaOperationCode.GreaterFloat, TamaOperationCode.GreaterDouble, "compare if greater", false);
					break;
				case ILOpCode.Cgt_un:
					ProcessComparison(operation, TamaOperationCode.GreaterUnsigned, TamaOperationCode.GreaterFloat, TamaOperationCode.GreaterDouble, "compare if greater", false);
					break;
				case ILOpCode.Clt:
					ProcessComparison(operation, TamaOperationCode.Less, TamaOperationCode.LessFloat, TamaOperationCode.LessDouble, "compare if less", false);
					break;
				case ILOpCode.Clt_un:
					ProcessComparison(operation, TamaOperationCode.LessUnsigned, TamaOperationCode.LessFloat, TamaOperationCode.LessDouble, "compare if less", false);
					break;
				case ILOpCode.Switch:
					// operation.Value is the int array of switch offsets, each mapped in order to
					// a target location; a missing target throws.
					_generator.EmitSwitch(location, Array.ConvertAll((int[])operation.Value, index => GetTargetLocation(location, index)));
					break;
				// All three widths load one slot; the type here only labels the comment.
				case ILOpCode.Ldind_i4:
				case ILOpCode.Ldind_i1:
				case ILOpCode.Ldind_i:
					EmitLoadIndirect(operation, _types.SystemInt32);
					break;
				case ILOpCode.Ldind_u4:
				case ILOpCode.Ldind_u1:
					EmitLoadIndirect(operation, _types.SystemUInt32);
					break;
				case ILOpCode.Ldind_r4:
					EmitLoadIndirect(operation, _types.SystemFloat32);
					break;
				case ILOpCode.Ldind_r8:
					// Doubles span two slots, so the multi-slot dereference is used.
					EmitLoadIndirect(operation, _types.SystemFloat64, TamaOperationCode.MultiDereference);
					break;
				case ILOpCode.Ldind_ref:
					EmitLoadIndirect(operation, _types.SystemIntPtr);
					break;
				case ILOpCode.Stind_ref:
					// The popped type only labels the comment.
					EmitStoreIndirect(operation, PopEvalStack(location));
					break;
				case ILOpCode.Stind_i4:
				case ILOpCode.Stind_i1:
				case ILOpCode.Stind_i:
					EmitStoreIndirect(operation, _types.SystemInt32);
					break;
				case ILOpCode.Stind_r4:
					EmitStoreIndirect(operation, _types.SystemFloat32);
					break;
				case ILOpCode.Stind_r8:
					EmitStoreIndirect(operation, _types.SystemFloat64, TamaOperationCode.MultiStoreAtom);
					break;
				case ILOpCode.Add:
					// The ClrHelper tables give the result kind for each pair of operand kinds.
					ProcessOperation(location, "addition", ClrHelper.AddResult, TamaOperationCode.IntAdd, TamaOperationCode.FloatAdd, TamaOperationCode.DoubleAdd);
					break;
				case ILOpCode.Sub:
					ProcessOperation(location, "subtraction", ClrHelper.SubResult, TamaOperationCode.IntSub, TamaOperationCode.FloatSub, TamaOperationCode.DoubleSub);
					break;
				case ILOpCode.Mul:
					ProcessOperation(location, "multiplication", ClrHelper.DivMulRemResult, TamaOperationCode.IntMul, TamaOperationCode.FloatMul, TamaOperationCode.DoubleMul);
					break;
				case ILOpCode.Div:
					ProcessOperation(location, "division", ClrHelper.DivMulRemResult, TamaOperationCode.IntDiv, TamaOperationCode.FloatDiv, TamaOperationCode.DoubleDiv);
					break;
				case ILOpCode.Div_un:
					// Unsigned division has no float form, so floating operands are reported as
					// IllegalMsil.
					ProcessOperation(location, "division", ClrHelper.DivMulRemResult, TamaOperationCode.IntDivUnsigned);
					break;
				case ILOpCode.Rem:
					ProcessOperation(location, "remainder", ClrHelper.DivMulRemResult, TamaOperationCode.IntRem, TamaOperationCode.FloatRem, TamaOperationCode.DoubleRem);
					break;
				case ILOpCode.Rem_un:
					ProcessOperation(location, "remainder", ClrHelper.DivMulRemResult, TamaOperationCode.IntRemUnsigned);
					break;
				case ILOpCode.And:
					// Bitwise operations accept only integer-like operands.
					ProcessOperation(location, "bitwise AND", ClrHelper.IntOperationResult, TamaOperationCode.IntAnd);
					break;
				case ILOpCode.Or:
					ProcessOperation(location, "bitwise OR", ClrHelper.IntOperationResult, TamaOperationCode.IntOr);
					break;
				case ILOpCode.Xor:
					ProcessOperation(location, "bitwise exclusive OR", ClrHelper.IntOperationResult, TamaOperationCode.IntXor);
					break;
				case ILOpCode.Shl:
					ProcessOperation(location, "shift left", ClrHelper.ShiftOperationResult, TamaOperationCode.IntShiftLeft);
					break;
				case ILOpCode.Shr:
					ProcessOperation(location, "shift right (signed)", ClrHelper.ShiftOperationResult, TamaOperationCode.IntShiftRightArithmetic);
					break;
				case ILOpCode.Shr_un:
					ProcessOperation(location, "shift right (unsigned)", ClrHelper.ShiftOperationResult, TamaOperationCode.IntShiftRight);
					break;
				case ILOpCode.Neg:
					// Unary operations use a rank-1 table, so Evaluate pops a single operand.
					ProcessOperation(location, "negation", ClrHelper.UnaryResult, TamaOperationCode.IntNeg, TamaOperationCode.FloatNeg, TamaOperationCode.DoubleNeg);
					break;
				case ILOpCode.Not:
					ProcessOperation(location, "bitwise inversion", ClrHelper.UnaryResult, TamaOperationCode.IntNot);
					break;
				case ILOpCode.Conv_i4:
				case ILOpCode.Conv_i:
					// Int and float to int conversions share this path, with RawCode for integer
					// sources.
					ProcessConversion(location, _types.SystemInt32, TamaOperationCode.RawCode, TamaOperationCode.RawCode, TamaOperationCode.IntFromFloat, TamaOperationCode.IntFromDouble);
					break;
				case ILOpCode.Conv_r4:
					ProcessConversion(location, _types.SystemFloat32, TamaOperationCode.FloatFromInt, TamaOperationCode.FloatFromUInt, TamaOperationCode.RawCode, TamaOperationCode.FloatFromDouble);
					break;
				case ILOpCode.Conv_r8:
					ProcessConversion(location, _types.SystemFloat64, TamaOperationCode.DoubleFromInt, TamaOperationCode.DoubleFromUInt, TamaOperationCode.DoubleFromFloat, TamaOperationCode.RawCode);
					break;
				case ILOpCode.Conv_u4:
				case ILOpCode.Conv_u:
					// Unsigned targets use the int32 type here, with their own opcodes for float
					// and double sources.
					ProcessConversion(location, _types.SystemInt32, TamaOperationCode.RawCode, TamaOperationCode.RawCode, TamaOperationCode.UIntFromFloat, TamaOperationCode.UIntFromDouble);
					break;
				case ILOpCode.Conv_r_un:
					_generator.Emit(TamaOperationCode.RawCode, location, "conv.r.un");
					break;
				// Pops the holder of the field. A value type held on the stack, or an unknown
				// holder, emits the field variants with the holder's slot size and the field
				// offset; a reference or IntPtr emits the stack-field variants with only the
				// offset. Example: an int field at offset 2 of a 4-slot struct gives
				// DereferenceFieldAtom 4, 2.
				case ILOpCode.Ldfld: {
					var field = operation.Value as IFieldDefinition;
					if (field != null) {
						var containingType = PopEvalStack(location);
						uint? sizeOfObjectOnStack;
						if (containingType == null ||
							!containingType.ResolvedType.IsReferenceType
							&& !Equals(containingType, _types.SystemIntPtr)) {
							// A struct on the stack whose type differs from the field's declaring
							// type is flagged as a secondary error, but the declaring type's size
							// is still used.
							if (!Equals(containingType, field.ContainingTypeDefinition)) {
								ReportSecondaryError(location, ErrorCode.IllegalMsil);
							}
							sizeOfObjectOnStack = GetSizeOfTypeOnStack(field.ContainingTypeDefinition);
						}
						else {
							sizeOfObjectOnStack = null;
						}
						// The offset within its type comes from the program converter, which owns
						// the type layouts.
						var fieldOffset = ProgramConverter.GetFieldOffsetWithinType(field);
						var displayName = Invariant($"load field {field.Name} : {field.Type.Name}");
						var fieldSize = GetSizeOfTypeOnStack(field.Type);
						if (fieldSize == 1) {
							if (sizeOfObjectOnStack.HasValue) {
								_generator.Emit(TamaOperationCode.DereferenceFieldAtom, location, displayName, sizeOfObjectOnStack.Value, fieldOffset);
							}
							else {
								_generator.Emit(TamaOperationCode.DereferenceStackFieldAtom, location, displayName, fieldOffset);
							}
						}
						else {
							if (sizeOfObjectOnStack.HasValue) {
								_generator.Emit(TamaOperationCode.MultiDereferenceField, location, displayName, sizeOfObjectOnStack.Value, fieldSize, fieldOffset);
							}
							else {
								_generator.Emit(TamaOperationCode.MultiDereferenceStackField, location, displayName, fieldSize, fieldOffset);
							}
						}
					} else {
						ReportError(location, ErrorCode.InternalError, "Field value expected.");
					}
					break;
				}
				case ILOpCode.Ldflda: {
					var field = operation.Value as IFieldDefinition;
					if (field != null) {
						// Pushes the field address from its offset within the type; the holder is
						// not inspected.
						_generator.Emit(TamaOperationCode.FieldReference, location, Invariant($"load home of field {field.Name}"), ProgramConverter.GetFieldOffsetWithinType(field));
					} else {
						ReportError(location, ErrorCode.InternalError, "Field value expected.");
					}
				}
					break;
				// The store variant depends only on the field's slot size: one slot or several.
				case ILOpCode.Stfld: {
					var field = operation.Value as IFieldDefinition;
					if (field != null) {
						var fieldOffset = ProgramConverter.GetFieldOffsetWithinType(field);
						var displayName = Invariant($"store field {field.Name} : {field.Type.Name}");
						var fieldSize = GetSizeOfTypeOnStack(field.Type);
						if (fieldSize == 1) {
							_generator.Emit(TamaOperationCode.AssignFieldAtom, location, displayName, fieldOffset);
						}
						else {
							_generator.Emit(TamaOperationCode.AssignMultiField, location, displayName, fieldSize, fieldOffset);
						}
					} else {
						ReportError(location, ErrorCode.InternalError, "Field value expected.");
					}
				}
					break;
				case ILOpCode.Ldsfld: {
					var field = operation.Value as IFieldDefinition;
					// The lookup reports IllegalMsil through the error path when the static field
					// has no known offset.
					if (ProgramConverter.TryGetStaticFieldOffset(location, field, _method, out var offset)) {
						var displayName = Invariant($"load static field {field.Name} : {field.Type.Name}");
						var size = GetSizeOfTypeOnStack(field.Type);
						if (size == 1) {
							// A one-slot static field uses the atom form; wider fields pass their
							// size before the offset.
							_generator.Emit(TamaOperationCode.BlockInstallDeref, location, displayName, offset);
						} else {
							_generator.Emit(TamaOperationCode.BlockInstallMultiDeref, location, displayName, size, offset);
						}
					} else {
						ReportError(location, ErrorCode.InternalError, "Static field value expected.");
					}
					break;
				}
				case ILOpCode.Ldsflda: {
					var field = operation.Value as IFieldDefinition;
					// Pushes the address of the static field's storage rather than its value.
					if (ProgramConverter.TryGetStaticFieldOffset(location, field, _method, out var offset)) {
						_generator.Emit(TamaOperationCode.BlockInstallRef, location, Invariant($"load home of static field {field.Name} : {field.Type.Name}"), offset);
					} else {
						ReportError(location, ErrorCode.InternalError, "Static field value expected.");
					}
					break;
				}
				case ILOpCode.Stsfld: {
					var field = operation.Value as IFieldDefinition;
					// Mirrors ldsfld: a one-slot store, or a multi-slot store with the size before
					// the offset.
					if (ProgramConverter.TryGetStaticFieldOffset(location, field, _method, out var offset)) {
						var displayName = Invariant($"store static field {field.Name} : {field.Type.Name}");
						var size = GetSizeOfTypeOnStack(field.Type);
						if (size == 1) {
							_generator.Emit(TamaOperationCode.BlockInstallStore, location, displayName, offset);
						} else {
							_generator.Emit(TamaOperationCode.BlockInstallMultiStore, location, displayName, size, offset);
						}
					} else {
						ReportError(location, ErrorCode.InternalError, "Static field value expected.");
					}
					break;
				}
				// The constructor is converted first so its frame sizes are known. Value types
				// reserve space on the stack with BlockPushSpace, others on the heap with New. The
				// operands are the full type size and the constructor's parameter slots without
				// this. Example: a constructor taking int and double has LocalsSize 1 + 1 + 2 + L
				// and LocalsOnlySize L, giving 3.
				case ILOpCode.Newobj: {
					var ctor = (IMethodReference)operation.Value;
					var resultType = ctor.ContainingType;
					var ctorInfo = GetCalleeInfo(location, ctor);
					if (ctorInfo != null) {
						// Any instance field in any ancestor type is reported, since base instance
						// fields are not supported.
						if (GetBaseTypesTransitive(resultType.ResolvedType).SelectMany(
							baseType => baseType.Fields).Any(f => !f.IsStatic)
							) {
							ReportError(location, ErrorCode.BaseInstanceField, resultType.QualifiedName);
						}
						string memoryArea;
						TamaOperationCode code;
						if (resultType.IsValueType) {
							memoryArea = "stack";
							code = TamaOperationCode.BlockPushSpace;
						} else {
							memoryArea = "heap";
							code = TamaOperationCode.New;
						}

						_generator.Emit(code, location,
							"allocate space on the " + memoryArea
							+ " for a new instance of struct " + resultType.Name,
							GetSizeOfType(resultType), ctorInfo.LocalsSize - ctorInfo.LocalsOnlySize - 1);
					}
					// Emits the constructor call; GetCalleeInfo now finds the converter built
					// above, and a built-in constructor becomes its single opcode.
					ProcessCall(operation);
					break;
				}
				case ILOpCode.Newarr: {
					// Elements of one slot use NewVector; wider elements pass their size.
					var arrayType = (IArrayTypeReference)operation.Value;
					var elementSize = GetSizeOfTypeOnStack(arrayType.ElementType);
					var comment = Invariant($"allocate {arrayType.Name}");
					if (elementSize == 1) {
						_generator.Emit(TamaOperationCode.NewVector, location, comment);
					} else {
						_generator.Emit(TamaOperationCode.VectorNewMulti, location, comment, elementSize);
					}
					break;
				}
				case ILOpCode.Ldlen:
					// The length is read by dereferencing the vector reference itself.
					_generator.Emit(TamaOperationCode.DereferenceAtom, location, "load vector length");
					break;
				case ILOpCode.Ldelema: {
					// The element type comes from the operand, and its slot size picks the single
					// or multi reference form.
					var arrayElementType = (ITypeReference)operation.Value;
					var arrayElementTypeSize = GetSizeOfTypeOnStack(arrayElementType);
					var comment = Invariant($"load address of element : {arrayElementType.Name}");
					if (arrayElementTypeSize == 1) {
						_generator.Emit(TamaOperationCode.VectorReference, location, comment);
					} else {
						_generator.Emit(TamaOperationCode.VectorReferenceMulti, location, comment, arrayElementTypeSize);
					}
					break;
				}
				case ILOpCode.Ldelem_i:
				case ILOpCode.Ldelem_i4:
				case ILOpCode.Ldelem_ref:
				case ILOpCode.Ldelem_u4:
				case ILOpCode.Ldelem_r4:
				case ILOpCode.Ldelem:
					// The first pop removes the index type; the second yields the array type for
					// the comment.
					PopEvalStack(location);
					_generator.Emit(TamaOperationCode.VectorDereference, location, Invariant($"load element of {PopEvalStack(location)?.Name}"));
					break;
				case ILOpCode.Ldelem_r8:
					// Double elements use the multi-slot form and pop nothing from the simulated
					// stack.
					_generator.Emit(TamaOperationCode.MultiVectorDeref, location, "load element of double[]");
					break;
				case ILOpCode.Stelem_ref:
				case ILOpCode.Stelem_i:
				case ILOpCode.Stelem_i4:
				case ILOpCode.Stelem_r4:
				case ILOpCode.Stelem:
					// The value and the index are popped first; the third pop is the array, used
					// only for the comment.
					PopEvalStack(location);
					PopEvalStack(location);
					_generator.Emit(TamaOperationCode.VectorStore, location, Invariant($"store element of {PopEvalStack(location)?.Name}"));
					break;
				case ILOpCode.Stelem_r8:
					// Like ldelem.r8, the double store pops nothing from the simulated stack.
					_generator.Emit(TamaOperationCode.MultiVectorStore, location, "store element of double[]");
					break;
				case ILOpCode.Endfilter:
				case ILOpCode.Endfinally:
				case ILOpCode.Leave:
				case ILOpCode.Leave_s:
				case ILOpCode.Rethrow:
				case ILOpCode.Throw:
					// Every exception-handling opcode is reported; none of them emits an
					// instruction.
					ReportError(location, ErrorCode.NoExceptions);
					break;
				case ILOpCode.Ldc_i8:
				case ILOpCode.Ldind_i2:
				case ILOpCode.Ldind_u2:
				case ILOpCode.Ldind_i8:
				case ILOpCode.Stind_i2:
				case ILOpCode.Stind_i8:
				case ILOpCode.Conv_i2:
				case ILOpCode.Conv_i8:
				case ILOpCode.Conv_u8:
				case ILOpCode.Conv_u2:
				case ILOpCode.Conv_ovf_i1_un:
				case ILOpCode.Conv_ovf_i2_un:
				case ILOpCode.Conv_ovf_i8_un:
				case ILOpCode.Conv_ovf_u1_un:
				case ILOpCode.Conv_ovf_u2_un:
				case ILOpCode.Conv_ovf_u8_un:
				case ILOpCode.Conv_ovf_i1:
				case ILOpCode.Conv_ovf_u1:
				case ILOpCode.Conv_ovf_i2:
				case ILOpCode.Conv_ovf_u2:
				case ILOpCode.Conv_ovf_i8:
				case ILOpCode.Conv_ovf_u8:
				case ILOpCode.Ldelem_i1:
				case ILOpCode.Ldelem_u1:
				case ILOpCode.Ldelem_i2:
				case ILOpCode.Ldelem_u2:
				case ILOpCode.Ldelem_i8:
				case ILOpCode.Stelem_i1:
				case ILOpCode.Stelem_i2:
				case ILOpCode.Stelem_i8:
					// 8-, 16- and 64-bit loads, stores, constants and conversions are reported as
					// unsupported widths.
					ReportError(location, ErrorCode.UnsupportedWidth);
					break;
				case ILOpCode.Conv_i1:
				case ILOpCode.Conv_u1:
					// Byte conversions are reported as unsafe, yet a RawCode entry is still
					// emitted.
					ReportError(location, ErrorCode.UnsafeConversion, "byte");
					_generator.Emit(TamaOperationCode.RawCode, location, "Convert to byte");
					break;
				case ILOpCode.Conv_ovf_i4_un:
				case ILOpCode.Conv_ovf_u4_un:
				case ILOpCode.Conv_ovf_i_un:
				case ILOpCode.Conv_ovf_u_un:
				case ILOpCode.Conv_ovf_i4:
				case ILOpCode.Conv_ovf_u4:
				case ILOpCode.Conv_ovf_i:
				case ILOpCode.Conv_ovf_u:
				case ILOpCode.Add_ovf:
				case ILOpCode.Add_ovf_un:
				case ILOpCode.Mul_ovf:
				case ILOpCode.Mul_ovf_un:
				case ILOpCode.Sub_ovf:
				case ILOpCode.Sub_ovf_un:
					// Overflow-checked arithmetic and conversions are reported and emit nothing.
					ReportError(location, ErrorCode.OverflowChecked);
					break;
				default:
					// Any other opcode is reported and replaced by Halt, so reaching it stops the
					// VM.
					ReportError(location, ErrorCode.UnsupportedOperationCode, operation.OperationCode);
					_generator.Emit(TamaOperationCode.Halt, location, Invariant($"UNSUPPORTED OPCODE {operation.OperationCode}"));
					break;
			}
			// The base visit runs after emission for every handled opcode.
			base.Visit(operation);
		}

		/// <summary>
		/// Records a parameter at the current LocalsSize. Unlike locals, parameters do not increase
		/// LocalsOnlySize, so the difference between the two sizes counts the parameter slots plus
		/// this.
		/// </summary>
		public override void Visit(IParameterDefinition parameterDefinition) {
			if (MarkAsVisited(parameterDefinition)) {
				// PDB sharing.
				return;
			}
			uint size;
			// By-reference and reference-type parameters take one slot for the address or
			// reference.
			if (parameterDefinition.IsByReference || !parameterDefinition.Type.IsValueType) {
				size = 1;
			} else {
				size = GetSizeOfTypeOnStack(parameterDefinition.Type);
				if (size == 0) {
					ProgramConverter.ReportTamaError(parameterDefinition.Location, ErrorCode.InternalError, Invariant($"The size of type {parameterDefinition.Type.QualifiedName} is not known."));
				}
			}
			// Dictionary.Add would throw on a second record of the same parameter, which the
			// visited check above prevents.
			_parameters.Add(parameterDefinition, new KeyValuePair<uint, uint>(LocalsSize, size));
			LocalsSize += size;
			base.Visit(parameterDefinition);
		}
	}
}
