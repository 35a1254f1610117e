namespace Melbenex.Tama.Compiler {
	using FrontendModel;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Reflection.Metadata;
	using System.Runtime.CompilerServices;
	using System.Text.RegularExpressions;
	using Melbenex.Tam;
	using Melbenex.Tam.Registers.Esi;
	using Melbenex.Tama.Compiler.Errors;
	using Melbenex.Tama.Vmid5.Compiler;

	/// <summary>
	/// This class translates CIL byte code into Melbenex byte code (also called TAMA byte code).
	/// </summary>
	/// <remarks>
	/// It does a direct commutation between the supported operation codes except register related calls.
	/// Since register accesses are cast on non-native Melbenex languages and are defined in extern methods
	/// of the class <see cref="TamaRegister"/>, it must insert the opcodes instead of the cast one.
	/// To avoid converting the whole body of all the extern methods, every cast operation inside the
	/// class <see cref="TamaRegister"/> has a corresponding compiler pseudo-command.
	/// </remarks>
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Not a problem.")]
	internal sealed class StackSimulator : BaseMetadataVisitor {
		public StackSimulator(MethodConverter owner) {
			TraverseIntoMethodBodies = true;
			_owner = owner;
			_types = owner.ProgramConverter.Host.PlatformType;
		}

		public uint MaxStackSize { get; private set; }

		/// <summary>
		/// Returns true if both types occupy the same evaluation stack slot
		/// </summary>
		/// <remarks>
		/// bool and int types occupy 32 bits when evaluated on the stack. This means 
		/// they are interchangeable for now and return true. This may change in later
		/// hardware releases.
		/// </remarks>
		/// <param name="type1">Type 1</param>
		/// <param name="type2">Type 2</param>
		/// <returns>True if both types are still the same on the evaluation stack</returns>
		private static bool TypesAreStackEquivalent(ITypeReference type1, ITypeReference type2) {
			// Comparison is by CLR stack category, so bool, byte and int all count as equal
			// because they share the 32-bit slot.
			return ClrHelper.ClrOperandStackTypeFor(type1) == ClrHelper.ClrOperandStackTypeFor(type2);
		}

		/// <summary>
		/// SingleOrDefault returns default(T), such as 0 or false, for an absent argument and
		/// throws if the name appears twice.
		/// </summary>
		private static T GetNamedArgumentConstantValue<T>(ICustomAttribute attribute, string name) =>
			attribute.NamedArguments.Where(namedArg => namedArg.Name == name).Select(namedArg => (T)namedArg.Value).SingleOrDefault();

		/// <summary>
		/// Decides if a <see cref="ITypeReference"/> type is a
		/// vector or matrix, that is, if loading it
		/// only yields the head of the structure and not the
		/// whole.
		/// </summary>
		/// <param name="typeRef">Type to evaluate.</param>
		/// <returns>True if type is vector or matrix.</returns>
		private static bool IsVector(ITypeReference typeRef) => typeRef is IArrayTypeReference arrayRef && arrayRef.IsVector;

		/// <summary>
		/// This checks only the attributes declared on the type itself, matched by equality with
		/// the platform's bit-field attribute.
		/// </summary>
		private bool IsBitField(ITypeDefinition type) =>
			type.Attributes.Any(a => object.Equals(a.Type, _types.TamaRegisterBitFieldAttribute));

		/// <summary>
		/// Pops the next value off the evaluation stack. Does not translate to a type.
		/// </summary>
		/// <remarks>
		/// You can use a derivative of System.Object as a base type for a type T to pop instead of
		/// testing in advance with ContainsType&lt;System.Object&gt;, seeking for a certain type in this case in the stack.
		/// </remarks>
		/// <param name="location">Location of reporting.</param>
		/// <returns>
		/// The next non-register type on the stack,
		/// null if the eval stack is empty or the next item is a register.
		/// </returns>
		private object PopEvalStackRaw(IILLocation location) {
			object result;
			if (_evalStack.Count > 0) {
				result = _evalStack.Pop();
				// Only type references count toward the stack size. Register slots occupy no space
				// in the simulated size.
				if (result is ITypeReference typeRef)
					_currentStackSize -= MethodConverter.GetSizeOfTypeOnStack(typeRef);
			} else {
				_owner.ReportSecondaryError(location, ErrorCode.IllegalMsil);
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Pops the next value off the value evaluation stack.
		/// </summary>
		/// <remarks>
		/// You can use a derivative of System.Object as a base type for a type T to pop instead of
		/// testing in advance with ContainsType&lt;System.Object&gt;, seeking for a certain type in this case in the stack.
		/// </remarks>
		/// <param name="location">Location of reporting.</param>
		/// <returns>The next type on the stack or null if the eval stack is empty or the next item is a register.</returns>
		private ITypeReference PopEvalStack(IILLocation location) {
			var item = PopEvalStackRaw(location);
			// A register slot reaching a place that expects a value is reported as
			// RegisterIsHomed. The caller then receives null.
			if (item is RegisterSlot)
				_owner.ReportError(location, ErrorCode.RegisterIsHomed);
			return item as ITypeReference;
		}

		/// <summary>
		/// Returns the next value to pop off the evaluation stack without popping it.
		/// </summary>
		/// <remarks>
		/// You can use a derivative of System.Object as a base type for a type T to pop instead of
		/// testing in advance with ContainsType&lt;System.Object&gt;, seeking for a certain type in this case in the stack.
		/// </remarks>
		/// <param name="location">Location of reporting.</param>
		/// <returns>The next value on the stack or null if the eval stack is empty.</returns>
		private object PeekEvalStack(IILLocation location) {
			object result;
			if (_evalStack.Count > 0) {
				result = _evalStack.Peek();
			} else {
				_owner.ReportSecondaryError(location, ErrorCode.IllegalMsil);
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Pushes a copy of a type onto the value evaluation stack.
		/// </summary>
		/// <remarks>
		/// You can use a derivative of System.Object as a base type for a type T to pop instead of
		/// testing in advance with ContainsType&lt;System.Object&gt;, seeking for a certain type in this case in the stack.
		/// </remarks>
		/// <param name="type">Type copy to push.</param>
		private void PushEvalStack(object type) {
			if (type == null)
				throw new ArgumentNullException(nameof(type));
			_evalStack.Push(type);
			// Register slots and other non-type items pushed here do not affect MaxStackSize. This
			// matters for Dup, which can copy a register slot.
			if (type is ITypeReference typeRef) {
				_currentStackSize += MethodConverter.GetSizeOfTypeOnStack(typeRef);
				// MaxStackSize is a high-water mark across all paths of the method and is never
				// lowered.
				MaxStackSize = System.Math.Max(MaxStackSize, _currentStackSize);
			}
		}

		/// <summary>
		/// Pops the next value off the evaluation stack assuming it refers to a <see cref="TamaRegister"/> and not a struct.
		/// </summary>
		/// <param name="location">Location of reporting.</param>
		/// <returns>The next value on the stack as a register or the <see cref="RegisterSlot.Default"/> if eval stack is empty.</returns>
		private RegisterSlot PopRegisterEvalStack(IILLocation location) {
			RegisterSlot result;
			if (_evalStack.Count > 0) {
				result = _evalStack.Pop() as RegisterSlot;
				// A value type on the stack where a register slot is expected falls back to the
				// default slot.
				if (result == null) {
					_owner.ReportSecondaryError(location, ErrorCode.IllegalMsil);
					result = RegisterSlot.Default;
				}
			} else {
				_owner.ReportSecondaryError(location, ErrorCode.IllegalMsil);
				result = RegisterSlot.Default;
			}
			return result;
		}

		/// <summary>
		/// Pushes a value onto the evaluation stack assuming it refers to a <see cref="TamaRegister"/> and not a struct.
		/// </summary>
		/// <param name="registerSlot">Register slot to push.</param>
		private void PushRegisterEvalStack(RegisterSlot registerSlot) {
			_evalStack.Push(registerSlot);
		}

		/// <summary>
		/// Associates a register slot with a local variable.
		/// </summary>
		/// <param name="slot">The slot to save.</param>
		/// <param name="local">The addressed local variable.</param>
		/// <param name="location">Location of reporting.</param>
		private void SaveRegisterSlotToLocal(RegisterSlot slot, ILocalDefinition local, IILLocation location) {
			// The first slot stored into a local wins. A later store with a different offset is
			// reported but does not replace the binding.
			if (!_registerStore.TryGetValue(local, out RegisterSlot existing)) {
				_registerStore[local] = slot;
				return;
			}

			if (slot.Offset != existing.Offset) {
				_owner.ReportError(location, ErrorCode.RegisterIsHomed);
			}
		}

		/// <summary>
		/// This pops one operand per table dimension, top of stack first. Each operand's stack-type
		/// category selects the index in that dimension, and the table entry gives the result
		/// category.
		/// </summary>
		private void Evaluate(IILLocation location, Array table, bool pushResult) {
			var operandTypes = new ITypeReference[table.Rank];
			var indices = new int[table.Rank];
			for (var operandIndex = 0; operandIndex < operandTypes.Length; operandIndex++) {
				operandTypes[operandIndex] = PopEvalStack(location);
				indices[operandIndex] = (int)ClrHelper.ClrOperandStackTypeFor(operandTypes[operandIndex]);
			}
			var resultOperandStackType = (ClrOperandStackType)table.GetValue(indices);
			ITypeReference resultType;
			switch (resultOperandStackType) {
				case ClrOperandStackType.Int32:
					resultType = _types.SystemInt32;
					break;
				case ClrOperandStackType.Int64:
					// The error is reported, but Int64 is still pushed so that simulation can
					// continue with a consistent depth.
					_owner.ReportError(location, ErrorCode.UnsupportedWidth);
					resultType = _types.SystemInt64;
					break;
				case ClrOperandStackType.NativeInt:
					resultType = _types.SystemIntPtr;
					break;
				case ClrOperandStackType.Float:
				case ClrOperandStackType.Pointer:
					// For float and pointer results, the result keeps the type of the deepest
					// popped operand, which is the left operand for binary operations.
					resultType = operandTypes[operandTypes.Length - 1];
					break;
				case ClrOperandStackType.Reference:
					_owner.ReportError(location, ErrorCode.InternalError, "Operation not supported with reference types.");
					resultType = null;
					break;
				default:
					_owner.ReportError(location, ErrorCode.IllegalMsil);
					resultType = null;
					break;
			}

			// Branching comparisons pass false, so their operands are consumed without leaving a
			// result. Nor is one left after an error that gave no result type.
			if (pushResult && resultType != null)
				PushEvalStack(resultType);
		}

		private void EvaluateLoadIndirect(IOperation operation, ITypeReference type) {
			// The address may be an unsigned 32-bit value, a native integer, or a pointer to
			// exactly the loaded type. The result is pushed even if the check fails.
			var operand = PopEvalStack(operation.Location);
			if (!(
				object.Equals(operand, _types.SystemUInt32) ||
				object.Equals(operand, _types.SystemIntPtr) ||
				(operand is IPointerTypeReference pointer && object.Equals(pointer.TargetType, type))
				)) {
				_owner.ReportSecondaryError(operation.Location, ErrorCode.IllegalMsil);
			}
			PushEvalStack(type);
		}

		private void EvaluateComparison(IOperation operation, bool isBranch) {
			// Comparing and branching stops at type int32 on the stack.
			Evaluate(operation.Location, ClrHelper.CompResult, !isBranch);
		}

		private void EvaluateConversion(IILLocation location, ITypeReference toType) {
			// Conversions ignore the source type apart from popping it.
			PopEvalStack(location);
			PushEvalStack(toType);
		}

		private RegisterSlot ProcessRegisterCall(bool isComposite, ICustomAttribute attribute, IILLocation location, IMethodDefinition methodToCall) {
			// The attribute offsets are byte offsets, and shifting right by 2 turns them into
			// 32-bit word indices. For example, Offset 0x10 becomes word 4. Instance calls later
			// add the slot offset of the register popped from the stack.
			var offset = GetNamedArgumentConstantValue<uint>(attribute, "Offset") >> 2;
			var shadowOffset = isComposite
				? GetNamedArgumentConstantValue<uint>(attribute, "ShadowOffset") >> 2
				: offset;
			var length = GetNamedArgumentConstantValue<int>(attribute, "Length");
			// Remove(0, 4) strips the four-character accessor prefix such as "get_" or "set_". For
			// example, get_Speed becomes ".Speed", which is then appended to the dereference path.
			var access = "." + methodToCall.Name.Remove(0, 4); // methodToCall.Name is get_F and has to terminate in .F
			var axisSpecific = GetNamedArgumentConstantValue<bool>(attribute, "IsAxisSpecific");
			string axisContainerDereference;
			ITypeReference type;
			int axisIndex;
			if (methodToCall.IsStatic) {
				access = methodToCall.ContainingType.Name + access;
				axisContainerDereference = null;
				type = methodToCall.ContainingType;
				axisIndex = 0;
				axisSpecific = false;
				// Only static register calls update the RLID. Every later GetEsiObjectIndex lookup
				// uses the most recent one, so instance calls resolve against the dictionary of
				// the last static accessor seen on this path.
				_mostRecentlyCalledRlid = _owner.ProgramConverter.RegisterRlid(location, methodToCall);
			} else {
				// Static call has no register instance to pass an offset of, while method invocation does.
				var receiver = PopRegisterEvalStack(location);
				offset += receiver.Offset;
				shadowOffset += receiver.ShadowOffset;
				var dereferencePrefix = receiver.Dereference;
				// A positive AxisIndex means the receiver is already axis-specific, so that axis
				// and its container path are inherited.
				if (receiver.AxisIndex > 0) {
					axisContainerDereference = receiver.FirstAxisDereference + access;
					axisIndex = receiver.AxisIndex;
					type = null;
				} else {
					// A composite register like Measurement is addressed by the axis instance, no offset therein.
					if (axisSpecific) {
						// The axis name is the last dotted segment of the dereference path, and
						// everything before it, including the dot, is the container prefix.
						var axisNameStart = dereferencePrefix.LastIndexOf('.') + 1;
						var axisName = dereferencePrefix.Substring(axisNameStart);
						var axisContainerPrefix = dereferencePrefix.Substring(0, axisNameStart);
						var axisTable = (from property in receiver.AxisHost.ResolvedType.Properties
										 where object.Equals(property.Type, methodToCall.ContainingType)
										 select property).ToArray();
						// The container dereference always goes through the first axis property.
						// The axis is then selected by axisIndex rather than by name.
						axisContainerDereference = axisContainerPrefix + axisTable[0].Name + access;
						// The axis index is the position of the named axis among the host
						// properties of this register type. If no property has that name, the
						// index equals the property count.
						axisIndex = axisTable.TakeWhile((property) => property.Name != axisName).Count();
						type = null;
					}
					else {
						axisContainerDereference = null;
						axisIndex = 0;
						type = methodToCall.ContainingType;
					}
				}
				access = dereferencePrefix + access;
			}
			return new RegisterSlot(offset, shadowOffset, access, length, axisIndex, axisContainerDereference, type);
		}

		/// <summary>
		/// Finds the esi dictionary object containing the register referenced by a register slot.
		/// </summary>
		/// <param name="location">
		/// Location in program for error reporting.
		/// </param>
		/// <param name="slot">
		/// Register slot to find by reference.
		/// </param>
		/// <param name="registerSize">
		/// `1` for bit registers, `4` for word registers. Use member size of attribute otherwise.
		/// </param>
		/// <param name="fallback">
		/// The default to use if no esi references could be retrieved.
		/// </param>
		/// <param name="getLength">
		/// True if you want the index of the length, otherwise index of placement.
		/// </param>
		private uint GetEsiObjectIndex(IILLocation location, RegisterSlot slot, uint registerSize, uint fallback, bool getLength = false) {
			if (_owner.ProgramConverter.GetEsiDictionary(_mostRecentlyCalledRlid) is EtherCATDict esiDictionary) {
				var esiObjects = esiDictionary.Dictionary.Objects;
				var axisIndex = slot.AxisIndex;
				var dereference = slot.AxisIndex == 0 ? slot.Dereference : slot.FirstAxisDereference;

				// This drops everything up to and including the first dot, so the root name is not
				// part of the ESI path. For example, "Drive.Axis1.Speed" becomes "Axis1.Speed" and
				// then "Axis1/Speed".
				var address = dereference.Substring(dereference.IndexOf('.') + 1).Replace('.', '/');
				// A numbered member followed by a separator becomes an indexed ESI name. For
				// example, "Table_3/Value" becomes "Table[3]/Value".
				address = Regex.Replace(address, @"_(?<i>\d+)/", "[${i}]/"); // Correct for esi objects array naming

				var addressWithoutPostfix = address;

				var subIndex = 0;
				// A positive Length marks an array register. The postfix selects segment 0, and
				// its index becomes the subindex.
				if (slot.Length > 0) {
					// Array! Determine segment to use.
					address += ObjectType.GetArraySegmentPostfix(slot.Length, 0, out subIndex);
					if (getLength)
						subIndex--; // -1 is not contained in esi objects, but is in compiled objects.
				} else {
					// Not an array! Determine whether to use whole word or bit.
					subIndex = registerSize > 1 ? 1 : 0;
				}

				// Besides an exact path match, an object that has a table ancestry may also match
				// on the path without the array postfix.
				ObjectType esiObject = esiObjects.FirstOrDefault(o => o.FullName == address || ((o.GetAncestry(TamAncestryUsage.table).Length > 0) && (o.FullName == addressWithoutPostfix)));

				uint index;
				if (esiObject != null) {
					// The ESI object index is offset by 2048 (0x800) per axis and then shifted
					// left 8 bits so the low byte holds the subindex. For example, object 0x6040
					// on axis 1 with subindex 1 gives ((0x6040 + 0x800) << 8) + 1 = 0x684001.
					index = esiObject.ParsedIndex + (uint)(2048 * axisIndex);
					index = (index << 8) + (uint)subIndex;
				} else {
					// We have a deeper nesting of members.
					int slashIndex = -1;
					index = 0;
					string nameAccumulator = string.Empty;
					var remainingAddress = address;
					// LastIndexOf returns -1 when there is no separator and 0 when the separator
					// leads, and both end the loop. If nothing is found, index stays 0.
					while ((slashIndex = remainingAddress.LastIndexOf('/')) > 0) {
						var parentAddress = remainingAddress.Substring(0, slashIndex);
						var memberName = remainingAddress.Substring(slashIndex + 1);
						// Word and array members are named with a "[0]" suffix in the data type's
						// subitems.
						if (registerSize > 1 || slot.Length > 0) {
							memberName += "[0]";
						}

						esiObject = esiObjects.FirstOrDefault(o => o.FullName == parentAddress);

						if (esiObject != null) {
							if (getLength) {
								// A length request against a nested member has no ESI entry, so
								// the caller's fallback is returned.
								return fallback;
							} else {
								// Single throws if the data type or the subitem is missing or is
								// not unique. This is unlike the FirstOrDefault lookups above.
								subIndex = (int)esiDictionary.Dictionary.DataTypes.Single(t => t.Name == esiObject.Type).Items.Cast<SubItemType>().Single(subItem => subItem.Name == memberName + nameAccumulator).ParsedIndex;
								index = (esiObject.ParsedIndex + (uint)(2048 * axisIndex));
								index = (index << 8) + (uint)subIndex;
								break;
							}
						} else {
							// The unmatched member is put with a leading underscore in front of
							// the members kept from earlier passes. For example,
							// path "A/B/C" with "A" as an object looks up the subitem "B[0]_C[0]"
							// in word mode. Here "B" gets its suffix from memberName, while "C"
							// carries it over from the earlier pass.
							nameAccumulator = "_" + memberName + nameAccumulator;
							remainingAddress = parentAddress;
							continue;
						}
					}

					// An index of 0 is treated as "not found". This relies on a found object never
					// producing 0 after the shift.
					if (index == 0) { // Nothing found, ESI dictionary not of this program?
						_owner.ReportError(location, ErrorCode.InternalError, address + " not found in ESI dictionary.");
					}
				}
				return index;
			} else {
				// Without an ESI map for the current RLID, the slot's own word offset (or 0 for
				// length requests) is used as the operand.
				return fallback;
			}
		}

		private void SubstituteRegisterCall(IOperation call, ICustomAttribute attribute) {
			var methodToCall = ((IMethodReference)call.Value).ResolvedMethod;
			var location = call.Location;
			if (object.Equals(attribute.Type, _types.TamaRegisterCompositeAttribute)) {
				PushRegisterEvalStack(ProcessRegisterCall(true, attribute, location, methodToCall));
				_substitutions.Add(location, new TamaOperation(location, TamaOperationCode.Nop, "substituted register composite retrieval"));
			} else if (object.Equals(attribute.Type, _types.TamaRegisterLoadAttribute)) {
				var type = methodToCall.Type;
				// Loads on a bit-field type operate on a value the receiver already produced on
				// the stack rather than on a register slot.
				if (IsBitField(methodToCall.ContainingTypeDefinition)) {
					// On register bits TOS equals <StartIndex>.<Width - 1>.
					// There are some bit manipulation methods in the helper class to manipulate this value.
					PopEvalStack(location);
					var methodName = methodToCall.Name;
					if (methodName == "op_Implicit") {
						// A cast.
						_substitutions.Add(location, new TamaOperation(location, TamaOperationCode.Nop, "access complete bit field"));
					} else {
						// A cast not possible due to invariant type, use a helper method (map name)
						var width = GetNamedArgumentConstantValue<uint>(attribute, "Width");
						var start = GetNamedArgumentConstantValue<uint>(attribute, "Offset");
						var helperClass = _types.TamaRuntimeCompilerServicesBitHelpers;
						string bitGetMethodName;
						// Widths of 0 and 1 both use the single-bit helper. For example, width 3
						// at start 5 resolves to "Get3Bits5", and width 1 at start 5 resolves to
						// "GetBit5".
						if (width <= 1) {
							bitGetMethodName = FormattableString.Invariant($"GetBit{start}");
						} else {
							bitGetMethodName = FormattableString.Invariant($"Get{width}Bits{start}");
						}
						var helperMethod = helperClass.ResolvedType.Methods.FirstOrDefault(m => m.Name == bitGetMethodName);
						if (helperMethod == null) {
							_owner.ReportError(location, ErrorCode.InternalError, FormattableString.Invariant($"Helper method {helperClass.Name}.{bitGetMethodName} not found."));
						}
						var variableName = methodName.Substring(4);
						_substitutions.Add(location, new TamaCallSubstitute(location, helperMethod, FormattableString.Invariant($"get field {variableName}")));
					}
				} else {
					// Load register contents.
					var slot = ProcessRegisterCall(false, attribute, location, methodToCall);
					// Bit-field types count as size 1 and select the bit-wide opcode. All other
					// types use their byte size, and any size above 1 selects the word-wide
					// opcode.
					var registerSize = IsBitField(type.ResolvedType) ? 1U : MethodConverter.GetSizeOfType(type);
					var index = GetEsiObjectIndex(call.Location, slot, registerSize, fallback: slot.Offset);
					_substitutions.Add(location, new TamaOperation(location, registerSize > 1 ? TamaOperationCode.PushFromLinkedListWordWide : TamaOperationCode.PushFromLinkedListBitWide, "get " + slot.Dereference + " : " + type.Name, index));
				}
				PushEvalStack(type);
			} else if (object.Equals(attribute.Type, _types.TamaRegisterStoreAttribute)) {
				var type = methodToCall.Parameters.First().Type;
				// Type for store is determined by input type.
				var size = MethodConverter.GetSizeOfType(type);
				// Only the value is popped here. For an instance setter, ProcessRegisterCall pops
				// the register slot beneath it.
				PopEvalStack(location); // value to store
				// Do not pop register
				var slot = ProcessRegisterCall(false, attribute, location, methodToCall);
				// Stores fall back to the shadow offset, while loads fall back to the plain
				// offset.
				var esiIndex = GetEsiObjectIndex(call.Location, slot, size, fallback: slot.ShadowOffset);
				_substitutions.Add(
					location,
					new TamaOperation(
						location,
						size <= 1 ?
							TamaOperationCode.StoreIntoLinkedListBitWide :
							TamaOperationCode.StoreIntoLinkedListWordWide,
						"set " + slot.Dereference + " : " + type.Name,
						esiIndex));
			} else if (object.Equals(attribute.Type, _types.TamaRegisterLoadElementAttribute)) {
				var elementType = methodToCall.Type;
				var elementSize = MethodConverter.GetSizeOfType(elementType);
				// The element index is resolved at run time from the top of the stack. The
				// substitute carries only the array length and the base index.
				PopEvalStack(location); // index
				var slot = PopRegisterEvalStack(location);
				var esiIndex = GetEsiObjectIndex(call.Location, slot, elementSize, fallback: slot.Offset);
				_substitutions.Add(location, new TamaOperation(location, elementSize <= 1 ? TamaOperationCode.PushFromArrayBitWide : TamaOperationCode.PushFromArrayWordWide, "get " + slot.Dereference + "[TOS] : " + elementType.Name, (uint)slot.Length, esiIndex));
				PushEvalStack(elementType);
			} else if (object.Equals(attribute.Type, _types.TamaRegisterStoreElementAttribute)) {
				// ValueAccessor._.Bits.Bit37[x] = y;
				var type = methodToCall.Parameters.ElementAt(1).Type;
				var size = MethodConverter.GetSizeOfType(type);
				PopEvalStack(location); // Y
				PopEvalStack(location); // X index
				// The stack order is register, index, value, so the pops run in reverse.
				var slot = PopRegisterEvalStack(location);
				var esiIndex = GetEsiObjectIndex(call.Location, slot, size, fallback: slot.ShadowOffset);
				_substitutions.Add(
					location,
					new TamaOperation(
						location,
						size <= 1 ? TamaOperationCode.StoreIntoArrayBitWide : TamaOperationCode.StoreIntoArrayWordWide,
						"set " + slot.Dereference + "[TOS] : " + type.Name,
						(uint)slot.Length,
						esiIndex));
			} else {
				if (methodToCall.Name == "get_Length") {
					// This is a guard against calling .Length on register arrays.
					var type = methodToCall.Type;
					var slot = PopRegisterEvalStack(location);
					var size = MethodConverter.GetSizeOfType(type);
					var esiIndex = GetEsiObjectIndex(call.Location, slot, size, fallback: 0U, getLength: true);
					var stackComment = "load length of " + slot.Dereference + " : int";
					// An ESI index of 0 means no length entry was found. The length is then
					// emitted as an immediate taken from the attribute's Length.
					if (esiIndex != 0) {
						_substitutions.Add(location, new TamaOperation(location, TamaOperationCode.PushFromLinkedListBitWide, stackComment, esiIndex));
					} else {
						_substitutions.Add(location, new TamaOperation(location, TamaOperationCode.LoadInt32Immediate, stackComment, (uint)slot.Length));
					}
					PushEvalStack(type);
				}
				else {
					_owner.ReportError(location, ErrorCode.InternalError, "Unknown register substitution.");
				}
			}
		}

		private void EvaluateCall(IOperation call) {
			var methodToCall = ((IMethodReference)call.Value).ResolvedMethod;
			var processed = false;
			foreach (var attribute in methodToCall.Attributes) {
				// Only the first accessor attribute is applied, and the rest are ignored.
				if (attribute.Type.ResolvedType.DerivesFromOrIsSameAs(_types.TamaRegisterAccessorAttribute)) {
					SubstituteRegisterCall(call, attribute);
					processed = true;
					break;
				}
			}
			if (!processed) {
				for (var i = 0; i < methodToCall.ParameterCount; i++)
					PopEvalStack(call.Location);
				// Newobj creates the instance itself, so no receiver is popped for it.
				if (!methodToCall.IsStatic && call.OperationCode != ILOpCode.Newobj)
					PopEvalStack(call.Location);
				if (methodToCall.IsVirtual) {
					_owner.ReportError(call.Location, ErrorCode.VirtualCall);
				}
				if (!object.Equals(methodToCall.Type, _types.SystemVoid)) {
					// A by-ref return is modelled as a native pointer.
					if (methodToCall.ReturnValueIsByRef) {
						PushEvalStack(_types.SystemIntPtr);
					} else {
						PushEvalStack(methodToCall.Type);
					}

				}
			}
		}

		#region iteration
		/// <summary>
		/// Registers the next operation to visit with its evaluation stack.
		/// </summary>
		/// <param name="operation">The operation to visit next, null to abort.</param>
		private void RegisterOperationToVisit(IOperation operation) {
			if (operation != null)
				// Register operation with stack of current operation, because of loop-backs.
				_operationsToVisit.Push(new KeyValuePair<IOperation, Stack<object>>(operation, _evalStack));
		}

		/// <summary>
		/// Traverse operations until ILOpCode.Ret occurs.
		/// </summary>
		private void TraverseOperations() {
			while (_operationsToVisit.Count > 0) {
				// Get next operation from stack.
				var pending = _operationsToVisit.Pop();
				var operation = pending.Key;
				var input = pending.Value;
				var location = operation.Location;
				// Each location is simulated only once. The stack that reaches it first is
				// recorded, and later arrivals from other branches are neither simulated nor
				// compared with it.
				if (!_stacks.ContainsKey(location)) {
					_stacks.Add(location, input);
					// Use the stack the last time this location was visited.
					_evalStack = new Stack<object>(input.Reverse());
					_currentStackSize = _evalStack.OfType<ITypeReference>().Aggregate(0U, (size, type) => size + MethodConverter.GetSizeOfTypeOnStack(type));
					operation.Accept(this);
				}
			}
		}

		/// <summary>
		/// Evaluate the TAMCB byte code stack usage.
		/// </summary>
		/// <param name="operations">The operations to process.</param>
		private void Traverse(ICollection<IOperation> operations) {
			_operations.Reset(operations);
			_stacks.Clear();
			var firstOperation = operations.FirstOrDefault();
			if (firstOperation != null) {
				// Every method starts its simulation with an empty evaluation stack.
				_operationsToVisit.Push(new KeyValuePair<IOperation, Stack<object>>(firstOperation, new Stack<object>(0)));
				TraverseOperations();
			}
		}
		#endregion

		/// <summary>
		/// Gets the stack content before performing an operation bound with location.
		/// </summary>
		/// <param name="location">Corresponding location of operation.</param>
		/// <returns>The stack at operation.</returns>
		/// <remarks>
		/// You can use a derivative of System.Object as a base type for a type T to pop instead of
		/// testing in advance with ContainsType&lt;System.Object&gt;, seeking for a certain type in this case in the stack.
		/// </remarks>
		public Stack<object> GetStackAt(IILLocation location) {
			if (_stacks.TryGetValue(location, out Stack<object> result))
				return result;

			_owner.ReportError(location, ErrorCode.InternalError, "Stack evaluation problem.");
			// An unvisited location yields an empty stack after the error is reported.
			return new Stack<object>(0);
		}

		public IOperation GetTargetOperation(IILLocation source, int target) {
			var result = _operations[target];
			if (result == null)
				_owner.ReportError(source, ErrorCode.UnresolvedCall, '?');
			return result;
		}

		/// <inheritdoc />
		public override void Visit(IMethodBody methodBody) {
			// Each method body is simulated once. The register bindings in _registerStore are not
			// cleared between methods.
			if (MarkAsVisited(methodBody)) return;
			_substitutions.Clear();
			_operationsToVisit.Clear();
			_currentMethod = methodBody.MethodDefinition;
			methodBody.LocalVariables.Accept(this);
			Traverse(methodBody.Operations.ToList());
		}

		/// <summary>
		/// Visits an operation to simulate its stack behaviour.
		/// </summary>
		/// <param name="operation">The operation to visit.</param>
		public override void Visit(IOperation operation) {
			var location = operation.Location;
			switch (operation.OperationCode) {
				case ILOpCode.Ldarg_s:
				case ILOpCode.Ldarg:
				case ILOpCode.Ldarg_0:
				case ILOpCode.Ldarg_1:
				case ILOpCode.Ldarg_2:
				case ILOpCode.Ldarg_3:
					if (operation.Value is IParameterDefinition parameter) {
						if (parameter.IsByReference) {
							PushEvalStack(_types.SystemIntPtr);
						} else {
							PushEvalStack(parameter.Type);
						}
					} else {
						// A parameter definition is absent only for the implicit "this" argument.
						// For a value type, "this" is a managed pointer, so it is modelled as a
						// native integer.
						PushEvalStack(_currentMethod.ContainingType.IsValueType ? _types.SystemIntPtr : _currentMethod.ContainingType);
					}
					break;
				case ILOpCode.Ldloc_s:
				case ILOpCode.Ldloc:
				case ILOpCode.Ldloc_0:
				case ILOpCode.Ldloc_1:
				case ILOpCode.Ldloc_2:
				case ILOpCode.Ldloc_3: {
						var value = (ILocalDefinition)operation.Value;
						// A local bound to a register yields its register slot instead of a value
						// of its declared type.
						var slot = GetRegisterSlotFromLocal(value);
						if (slot != null) {
							PushRegisterEvalStack(slot);
						} else {
							if (value.IsReference) {
								PushEvalStack(_types.SystemIntPtr);
							} else {
								PushEvalStack(value.Type);
							}
						}
						break;
					}
				case ILOpCode.Starg_s:
				case ILOpCode.Starg:
					PopEvalStack(location);
					break;
				case ILOpCode.Stloc_s:
				case ILOpCode.Stloc:
				case ILOpCode.Stloc_0:
				case ILOpCode.Stloc_1:
				case ILOpCode.Stloc_2:
				case ILOpCode.Stloc_3:
					// Only a stored register slot binds the local. A plain value is popped and
					// discarded.
					if (PopEvalStackRaw(location) is RegisterSlot storedSlot) {
						SaveRegisterSlotToLocal(storedSlot, (ILocalDefinition)operation.Value, location);
					}
					break;
				case ILOpCode.Ldarga_s:
				case ILOpCode.Ldloca_s:
				case ILOpCode.Ldarga:
				case ILOpCode.Ldloca:
					PushEvalStack(_types.SystemIntPtr);
					break;
				case ILOpCode.Ldc_i4_s:
				case ILOpCode.Ldc_i4_m1:
				case ILOpCode.Ldc_i4_0:
				case ILOpCode.Ldc_i4_1:
				case ILOpCode.Ldc_i4_2:
				case ILOpCode.Ldc_i4_3:
				case ILOpCode.Ldc_i4_4:
				case ILOpCode.Ldc_i4_5:
				case ILOpCode.Ldc_i4_6:
				case ILOpCode.Ldc_i4_7:
				case ILOpCode.Ldc_i4_8:
				case ILOpCode.Ldc_i4:
				// Null is modelled as a 32-bit integer, the same as the int constants.
				case ILOpCode.Ldnull:
					PushEvalStack(_types.SystemInt32);
					break;
				case ILOpCode.Ldc_r4:
					PushEvalStack(_types.SystemFloat32);
					break;
				case ILOpCode.Ldc_r8:
					PushEvalStack(_types.SystemFloat64);
					break;
				case ILOpCode.Dup:
					// Dup copies the top item, which may be a register slot.
					PushEvalStack(PeekEvalStack(location));
					break;
				case ILOpCode.Pop:
					PopEvalStack(location);
					break;
				case ILOpCode.Call:
				case ILOpCode.Callvirt:
					EvaluateCall(operation);
					break;
				case ILOpCode.Calli:
					// The popped item is the function pointer on top. The arguments follow in
					// EvaluateCall.
					PopEvalStack(location);
					EvaluateCall(operation);
					break;

				case ILOpCode.Ret:
					// In extended basic structured control flow only
					// simple exit is possible.
					if (_currentMethod.Type.Equals(_types.SystemVoid)) {
						// Return void, no value should remain on evaluation stack.
						if (_evalStack.Count > 0)
							_owner.ReportSecondaryError(location, ErrorCode.IllegalMsil);
					} else {
						// Return some value, there should be exactly one value on the stack that is an instance of returned type.
						if (_evalStack.Count != 1) {
							_owner.ReportSecondaryError(location, ErrorCode.IllegalMsil);
							// Ret and the branches below return rather than break, so no
							// fall-through successor is registered.
							return;
						}
						if (!(PeekEvalStack(location) is ITypeReference returnedType)) {
							_owner.ReportError(location, ErrorCode.RegisterIsHomed);
							return;
						}
						// A by-ref return is modelled as a native pointer, as in EvaluateCall.
						if (!TypesAreStackEquivalent(returnedType, _currentMethod.ReturnValueIsByRef ? _types.SystemIntPtr : _currentMethod.Type)) {
							_owner.ReportSecondaryError(location, ErrorCode.IllegalMsil);
						}
					}
					return;
				case ILOpCode.Br_s:
				case ILOpCode.Br:
					// An unconditional branch registers only its target and no fall-through
					// successor.
					RegisterOperationToVisit(_operations[(int)operation.Value]);
					return;
				case ILOpCode.Brfalse:
				case ILOpCode.Brfalse_s:
				case ILOpCode.Brtrue:
				case ILOpCode.Brtrue_s:
					PopEvalStack(location);
					RegisterOperationToVisit(_operations[(int)operation.Value]);
					break;
				case ILOpCode.Beq:
				case ILOpCode.Beq_s:
				case ILOpCode.Bne_un:
				case ILOpCode.Bne_un_s:
					Evaluate(location, ClrHelper.EqCompResult, false);
					RegisterOperationToVisit(_operations[(int)operation.Value]);
					break;
				case ILOpCode.Ceq:
					Evaluate(location, ClrHelper.EqCompResult, true);
					break;
				case ILOpCode.Bge:
				case ILOpCode.Bge_s:
				case ILOpCode.Bge_un:
				case ILOpCode.Bge_un_s:
				case ILOpCode.Blt:
				case ILOpCode.Blt_s:
				case ILOpCode.Blt_un:
				case ILOpCode.Blt_un_s:
				case ILOpCode.Bgt:
				case ILOpCode.Bgt_s:
				case ILOpCode.Bgt_un:
				case ILOpCode.Bgt_un_s:
				case ILOpCode.Ble:
				case ILOpCode.Ble_s:
				case ILOpCode.Ble_un:
				case ILOpCode.Ble_un_s:
					EvaluateComparison(operation, true);
					RegisterOperationToVisit(_operations[(int)operation.Value]);
					break;
				// These 4 comparisons have no "_s" counterpart and don't trigger branching.
				case ILOpCode.Cgt:
				case ILOpCode.Cgt_un:
				case ILOpCode.Clt:
				case ILOpCode.Clt_un:
					EvaluateComparison(operation, false);
					break;
				case ILOpCode.Switch:
					// The switch selector must be stack-equivalent to an unsigned 32-bit value.
					// Each target is queued with the stack left after the selector is popped.
					if (!TypesAreStackEquivalent(PopEvalStack(location), _types.SystemUInt32)) {
						_owner.ReportSecondaryError(location, ErrorCode.IllegalMsil);
					}
					foreach (var targetOffset in (int[])operation.Value) {
						RegisterOperationToVisit(_operations[targetOffset]);
					}
					break;
				case ILOpCode.Ldind_i1:
				case ILOpCode.Ldind_i4:
				case ILOpCode.Ldind_i:
					// Byte, int and native int loads all yield a 32-bit integer on this stack.
					EvaluateLoadIndirect(operation, _types.SystemInt32);
					break;
				case ILOpCode.Ldind_u1:
				case ILOpCode.Ldind_u4:
					EvaluateLoadIndirect(operation, _types.SystemUInt32);
					break;
				case ILOpCode.Ldind_r4:
					EvaluateLoadIndirect(operation, _types.SystemFloat32);
					break;
				case ILOpCode.Ldind_r8:
					EvaluateLoadIndirect(operation, _types.SystemFloat64);
					break;
				case ILOpCode.Ldind_ref:
					EvaluateLoadIndirect(operation, _types.SystemIntPtr);
					break;
				case ILOpCode.Stind_ref:
				case ILOpCode.Stind_i1:
				case ILOpCode.Stind_i4:
				case ILOpCode.Stind_r4:
				case ILOpCode.Stind_r8:
				case ILOpCode.Stind_i:
					PopEvalStack(location);
					PopEvalStack(location);
					break;
				case ILOpCode.Add:
					Evaluate(location, ClrHelper.AddResult, true);
					break;
				case ILOpCode.Sub:
					Evaluate(location, ClrHelper.SubResult, true);
					break;
				case ILOpCode.Mul:
				case ILOpCode.Div:
				case ILOpCode.Div_un:
				case ILOpCode.Rem:
				case ILOpCode.Rem_un:
					Evaluate(location, ClrHelper.DivMulRemResult, true);
					break;
				case ILOpCode.And:
				case ILOpCode.Or:
				case ILOpCode.Xor:
					Evaluate(location, ClrHelper.IntOperationResult, true);
					break;
				case ILOpCode.Shl:
				case ILOpCode.Shr:
				case ILOpCode.Shr_un:
					Evaluate(location, ClrHelper.ShiftOperationResult, true);
					break;
				case ILOpCode.Neg:
					Evaluate(location, ClrHelper.UnaryResult, true);
					break;
				case ILOpCode.Not:
					Evaluate(location, ClrHelper.UnaryResult, true);
					break;
				case ILOpCode.Conv_i4:
				case ILOpCode.Conv_i:
					EvaluateConversion(location, _types.SystemInt32);
					break;
				case ILOpCode.Conv_r4:
					EvaluateConversion(location, _types.SystemFloat32);
					break;
				case ILOpCode.Conv_r_un:
					// Conv.r.un is only supported when directly followed by conv.r4 or conv.r8.
					// The operand is replaced by the unsigned type of the same byte size, leaving
					// the float conversion to the next operation.
					switch (_operations.Successor(operation).OperationCode) {
						case ILOpCode.Conv_r4:
						case ILOpCode.Conv_r8:
							switch (PopEvalStack(location).GetSizeOfType()) {
								case 1:
									PushEvalStack(_types.SystemUInt8);
									break;
								case 2:
									PushEvalStack(_types.SystemUInt16);
									break;
								case 4:
									PushEvalStack(_types.SystemUInt32);
									break;
								case 8:
									PushEvalStack(_types.SystemUInt64);
									break;
								default:
									_owner.ReportSecondaryError(location, ErrorCode.IllegalMsil);
									break;
							}
							break;
						default:
							_owner.ReportError(location, ErrorCode.InternalError, "Unsupported conversion scheme from unsigned integer to floating point.");
							break;
					}
					break;
				case ILOpCode.Conv_r8:
					EvaluateConversion(location, _types.SystemFloat64);
					break;
				case ILOpCode.Conv_u4:
				case ILOpCode.Conv_u:
					EvaluateConversion(location, _types.SystemUInt32);
					break;
				case ILOpCode.Ldfld:
					if (operation.Value is IFieldDefinition field) {
						PopEvalStack(location);
						PushEvalStack(field.Type);
					} else {
						_owner.ReportError(location, ErrorCode.InternalError, "Field value expected.");
					}
					break;
				case ILOpCode.Ldflda:
					PopEvalStack(location);
					PushEvalStack(_types.SystemIntPtr);
					break;
				case ILOpCode.Stfld:
					if (operation.Value is IFieldDefinition storedField) {
						// The value is on top and is checked against the field type, and the
						// object reference beneath it is popped afterwards.
						if (!TypesAreStackEquivalent(PopEvalStack(location), storedField.Type))
							_owner.ReportSecondaryError(location, ErrorCode.IllegalMsil);
						PopEvalStack(location);
					} else {
						_owner.ReportError(location, ErrorCode.InternalError, "Field value expected.");
					}
					break;
				case ILOpCode.Ldsfld:
					if (operation.Value is IFieldDefinition staticField) {
						PushEvalStack(staticField.Type);
					} else {
						_owner.ReportError(location, ErrorCode.InternalError, "Static field value expected.");
					}
					break;
				case ILOpCode.Ldsflda:
					PushEvalStack(_types.SystemIntPtr);
					break;
				case ILOpCode.Stsfld:
					if (operation.Value is IFieldDefinition storedStaticField) {
						if (!TypesAreStackEquivalent(PopEvalStack(location), storedStaticField.Type))
							_owner.ReportSecondaryError(location, ErrorCode.IllegalMsil);
					} else {
						_owner.ReportError(location, ErrorCode.InternalError, "Static field value expected.");
					}
					break;
				case ILOpCode.Newobj:
					EvaluateCall(operation);
					// The constructor's own return value is handled by EvaluateCall. This step
					// pushes the type the constructor belongs to as the new object.
					PushEvalStack(((IMethodReference)operation.Value).ContainingType);
					break;
				case ILOpCode.Newarr:
					PopEvalStack(location);
					PushEvalStack(operation.Value as ITypeReference);
					break;
				case ILOpCode.Ldlen:
					// Ldlen pushes an unsigned 32-bit value even when the operand is not a vector.
					if (!IsVector(PopEvalStack(location))) {
						_owner.ReportSecondaryError(location, ErrorCode.IllegalMsil);
					}
					PushEvalStack(_types.SystemUInt32);
					break;
				case ILOpCode.Ldelema:
					PopEvalStack(location);
					PopEvalStack(location);
					PushEvalStack(_types.SystemIntPtr);
					break;
				case ILOpCode.Ldelem_i4:
				case ILOpCode.Ldelem_u4:
				case ILOpCode.Ldelem_i:
				case ILOpCode.Ldelem_r4:
				case ILOpCode.Ldelem_r8:
				case ILOpCode.Ldelem_ref:
					PopEvalStack(location);
					// The cast requires an array type beneath the index, and any other type
					// throws.
					var inputArray = (IArrayTypeReference)PopEvalStack(location);
					PushEvalStack(inputArray.ElementType);
					break;
				case ILOpCode.Stelem_i:
				case ILOpCode.Stelem_i4:
				case ILOpCode.Stelem_r4:
				case ILOpCode.Stelem_r8:
				case ILOpCode.Stelem_ref:
				case ILOpCode.Stelem:
					PopEvalStack(location);
					PopEvalStack(location);
					PopEvalStack(location);
					break;
				case ILOpCode.Throw:
					// Don't process the next operation.
					return;
			}
			// Every operation not handled by an early return above falls through to its successor,
			// including unlisted opcodes that leave the stack untouched.
			RegisterOperationToVisit(_operations.Successor(operation));
		}

		/// <summary>
		/// Tries to get a substituted operation by its location.
		/// </summary>
		/// <param name="location">The location to look for the substitute.</param>
		/// <param name="substitute">The substituted operation, null if there was no substitute for location.</param>
		/// <returns>True if there was a substitute for the location.</returns>
		internal bool TryGetSubstitute(IILLocation location, out ITamaOperationSubstitute substitute) {
			return _substitutions.TryGetValue(location, out substitute);
		}

		/// <summary>
		/// Returns the register slot assigned to a local during a previous process.
		/// </summary>
		/// <remarks>
		/// This will break code if not called post-visit.
		/// </remarks>
		internal RegisterSlot GetRegisterSlotFromLocal(ILocalDefinition local) {
			// This returns null when the local has no register bound.
			_registerStore.TryGetValue(local, out RegisterSlot slot);
			return slot;
		}
		
		// Evaluation stack of interest at the time of visit.
		private readonly System.Collections.Generic.Dictionary<IILLocation, Stack<object>> _stacks = new System.Collections.Generic.Dictionary<IILLocation, Stack<object>>();
		// Substituted TAMCT operations at certain locations.
		private readonly System.Collections.Generic.Dictionary<IILLocation, ITamaOperationSubstitute> _substitutions = new System.Collections.Generic.Dictionary<IILLocation, ITamaOperationSubstitute>();

		// A database of all CIL ops. Successors are well-defined.
		private readonly OperationContainer _operations = new OperationContainer();

		// Operations to visit, where the evaluation stack is stored with them.
		private readonly Stack<KeyValuePair<IOperation, Stack<object>>> _operationsToVisit = new Stack<KeyValuePair<IOperation, Stack<object>>>();

		// Local variables with a register assigned.
		// This is used to assign a local variable onto a register
		// once a constant has been stored there.
		// Since the register overrules any other evaluation, it is
		// pushed on the stack instead the typical primitive type.
		private readonly System.Collections.Generic.Dictionary<ILocalDefinition, RegisterSlot> _registerStore = new System.Collections.Generic.Dictionary<ILocalDefinition, RegisterSlot>();

		// If the current stack simulator is within a method, this is it.
		private IMethodDefinition _currentMethod;

		/// <summary>
		/// A working copy of the evaluation stack.
		/// </summary>
		private Stack<object> _evalStack;

		/// <summary>
		/// The owner of this. A method converter.
		/// </summary>
		private readonly MethodConverter _owner;

		/// <summary>
		/// The amount of stack required by Tama bytecode.
		/// </summary>
		private uint _currentStackSize;

		/// <summary>
		/// Type of this program.
		/// </summary>
		private readonly ITamaPlatformType _types;

		private uint _mostRecentlyCalledRlid;
	}
}
