/*
 * Turns a method body's raw IL bytes into a flat list of operations, each pairing an opcode with a
 * decoded operand and its byte span. ReadInstructions sets up per-method state (generic context,
 * IL reader, parameter and local tables) that every private decode helper reads. Those helpers are
 * therefore only meaningful during a ReadInstructions call, and one instance must not decode two
 * bodies at the same time. ReadValue chooses the operand form for each opcode; metadata tokens are
 * resolved through the module in the current generic context and wrapped in frontend-model
 * objects.
 */
namespace Melbenex.Tama.Compiler.FrontendModel {
    using System.Collections.Generic;
    using System.Reflection.Metadata;
    using System.Reflection.Metadata.Ecma335;
    using System;
    using System.Linq;
    using ICSharpCode.Decompiler;
    using ICSharpCode.Decompiler.IL;
    using ICSharpCode.Decompiler.TypeSystem;

    internal class OperationReader {
        private readonly MetadataModule _module;
        private readonly MetadataReader _metadata;
        /// <summary>
        /// These four fields are replaced at the start of every ReadInstructions call and describe
        /// only the body being read.
        /// </summary>
        private GenericContext _genericContext;
        private BlobReader _reader;
        private List<LocalDefinitionILSpy> _locals;
        private List<ParameterDefinitionILSpy> _parameters;

        public OperationReader(MetadataModule module) {
            _module = module ?? throw new ArgumentNullException(nameof(module));
            _metadata = module.MetadataFile.Metadata;
        }

        /// <summary>
        /// The method supplies the generic context and the static flag, the body supplies the IL
        /// bytes, and ilFunction supplies the parameters, variables and the context attached to
        /// each operation's location.
        /// </summary>
        public IList<IOperation> ReadInstructions(IMethod method, MethodBodyBlock body, ILFunction ilFunction) {
            _genericContext = new GenericContext(method.DeclaringTypeDefinition?.TypeParameters, method.TypeParameters);
            _reader = body.GetILReader();
            _parameters = new List<ParameterDefinitionILSpy>();
            // For an instance method, slot 0 holds null to stand for the implicit this, so IL
            // argument n maps directly to list index n: ldarg.1 then yields the first declared
            // parameter.
            if (!method.IsStatic) {
                _parameters.Add(null);
            }
            // The index given to each wrapper is its position among the declared parameters,
            // starting at 0 whether or not the this slot was added.
            _parameters.AddRange(ilFunction.Parameters.Select((IParameter p, int index) => new ParameterDefinitionILSpy(p, index)));
            // Only variables of a local kind are kept, in ilFunction's order; IL local indices are
            // looked up in this list by position.
            _locals = ilFunction.Variables.Where(v => v.Kind.IsLocal()).Select(v => new LocalDefinitionILSpy(MethodDefinitionILSpy.Resolve(method), v)).ToList();
            var instructions = new List<IOperation>();
            // Rewinds to the first IL byte, so decoding starts at offset 0.
            _reader.Reset();
            while (_reader.RemainingBytes > 0) {
                // The span runs from before the opcode to after its operand. For example, ldc.i4
                // at offset 10 takes 1 opcode byte and 4 operand bytes, so its span is 10 to 15.
                int startOffset = _reader.Offset;
                var opCode = ICSharpCode.Decompiler.Disassembler.ILParser.DecodeOpCode(ref _reader);
                var operand = ReadValue(opCode);
                int endOffset = _reader.Offset;
                instructions.Add(new SimpleOperationILSpy(opCode, operand, new ILLocationILSpy(startOffset, endOffset, ilFunction)));
            }

            return instructions;
        }

        /// <summary>
        /// Tokens are 4 little-endian bytes; values at or below zero are rejected before they are
        /// turned into a handle.
        /// </summary>
        private EntityHandle ReadAndDecodeMetadataToken() {
            int token = _reader.ReadInt32();
            if (token <= 0) {
                throw new BadImageFormatException("Invalid metadata token");
            }
            return MetadataTokens.EntityHandle(token);
        }

        /// <summary>
        /// The factory returns null for unknown types, so this operand can be null.
        /// </summary>
        private ITypeReference ReadAndDecodeTypeReference() {
            return TypeReferenceILSpy.Create(_module.ResolveType(ReadAndDecodeMetadataToken(), _genericContext));
        }

        private IMethodReference ReadAndDecodeMethodReference() {
            return new MethodReferenceILSpy(_module.ResolveMethod(ReadAndDecodeMetadataToken(), _genericContext));
        }

        /// <summary>
        /// The token must resolve to a field; any other entity raises BadImageFormatException.
        /// </summary>
        private IFieldReference ReadAndDecodeField() {
            var memberRef = ReadAndDecodeMetadataToken();
            var member = _module.ResolveEntity(memberRef, _genericContext);
            if (member is IField f) {
                return new FieldDefinitionILSpy(f);
            }

            throw new BadImageFormatException("Invalid field token");
        }

        /// <summary>
        /// Type-kind tokens are checked first. A member token that resolves to neither a field nor
        /// a method falls through to the exception, as does any other token kind.
        /// </summary>
        private object ReadLdToken() {
            var token = ReadAndDecodeMetadataToken();
            if (token.Kind.IsTypeKind()) {
                return TypeReferenceILSpy.Create(_module.ResolveType(token, _genericContext));
            }

            if (token.Kind.IsMemberKind()) {
                var member = _module.ResolveEntity(token, _genericContext);
                switch (member) {
                case IField field:
                    return new FieldReferenceILSpy(field);
                case ICSharpCode.Decompiler.TypeSystem.IMethod method:
                    return new MethodReferenceILSpy(method);
                }
            }

            throw new BadImageFormatException("Invalid metadata token for ldtoken instruction.");
        }

        /// <summary>
        /// The operand is a standalone signature token. The explicit handle conversion throws
        /// InvalidCastException if the token is of another kind. The result pairs the signature
        /// header with its function pointer type.
        /// </summary>
        private (SignatureHeader Header, FunctionPointerType Signature) DecodeCallIndirect() {
            StandaloneSignatureHandle sigHandle = (StandaloneSignatureHandle)ReadAndDecodeMetadataToken();
            return _module.DecodeMethodSignature(sigHandle, _genericContext);
        }



        /// <summary>
        /// newarr's token names the element type, which is wrapped in a new one-dimensional
        /// ArrayType: newarr int32 yields int[], whose IsVector is true.
        /// </summary>
        private IArrayTypeReference ReadAndDecodeArrayTypeReference() {
            var typeRef = _module.ResolveType(ReadAndDecodeMetadataToken(), _genericContext);
            return new ArrayTypeReferenceILSpy(new ArrayType(_module.Compilation, typeRef));
        }

        /// <summary>
        /// Each case must advance the reader by exactly its opcode's operand size, because the
        /// caller's loop resumes decoding at the reader's position. The default case reads nothing
        /// and yields null.
        /// </summary>
        private object ReadValue(ILOpCode opCode) {
            switch (opCode) {
            case ILOpCode.Cpobj:
            case ILOpCode.Ldobj:
            case ILOpCode.Castclass:
            case ILOpCode.Isinst:
            case ILOpCode.Unbox:
            case ILOpCode.Stobj:
            case ILOpCode.Box:
            case ILOpCode.Ldelema:
            case ILOpCode.Ldelem:
            case ILOpCode.Stelem:
            case ILOpCode.Unbox_any:
            case ILOpCode.Refanyval:
            case ILOpCode.Mkrefany:
            case ILOpCode.Initobj:
            case ILOpCode.Constrained:
            case ILOpCode.Sizeof:
                return ReadAndDecodeTypeReference();
            case ILOpCode.Newarr:
                return ReadAndDecodeArrayTypeReference();
            case ILOpCode.Unaligned:
                // The alignment operand is a single byte and is returned as a byte, not an int.
                return _reader.ReadByte();
            case ILOpCode.Br_s:
            case ILOpCode.Brfalse_s:
            case ILOpCode.Brtrue_s:
            case ILOpCode.Beq_s:
            case ILOpCode.Bge_s:
            case ILOpCode.Bgt_s:
            case ILOpCode.Ble_s:
            case ILOpCode.Blt_s:
            case ILOpCode.Bne_un_s:
            case ILOpCode.Bge_un_s:
            case ILOpCode.Bgt_un_s:
            case ILOpCode.Ble_un_s:
            case ILOpCode.Blt_un_s:
            case ILOpCode.Br:
            case ILOpCode.Brfalse:
            case ILOpCode.Brtrue:
            case ILOpCode.Beq:
            case ILOpCode.Bge:
            case ILOpCode.Bgt:
            case ILOpCode.Ble:
            case ILOpCode.Blt:
            case ILOpCode.Bne_un:
            case ILOpCode.Bge_un:
            case ILOpCode.Bgt_un:
            case ILOpCode.Ble_un:
            case ILOpCode.Blt_un:
            case ILOpCode.Leave:
            case ILOpCode.Leave_s:
                // Short forms read a 1-byte displacement and long forms a 4-byte one; the target
                // is computed from it.
                return ICSharpCode.Decompiler.Disassembler.ILParser.DecodeBranchTarget(ref _reader, opCode);
            case ILOpCode.Jmp:
            case ILOpCode.Call:
            case ILOpCode.Callvirt:
            case ILOpCode.Newobj:
            case ILOpCode.Ldftn:
            case ILOpCode.Ldvirtftn:
                return ReadAndDecodeMethodReference();
            case ILOpCode.Calli:
                return DecodeCallIndirect();
            case ILOpCode.Ldarg_s:
            case ILOpCode.Ldarga_s:
            case ILOpCode.Starg_s:
            case ILOpCode.Ldarg:
            case ILOpCode.Ldarga:
            case ILOpCode.Starg:
                // Because of the null this slot, ldarg.0 in a static method yields the first
                // declared parameter, and in an instance method it yields null.
                return _parameters[ICSharpCode.Decompiler.Disassembler.ILParser.DecodeIndex(ref _reader, opCode)];
            case ILOpCode.Ldarg_0:
                return _parameters[0];
            case ILOpCode.Ldarg_1:
                return _parameters[1];
            case ILOpCode.Ldarg_2:
                return _parameters[2];
            case ILOpCode.Ldarg_3:
                return _parameters[3];
            case ILOpCode.Ldc_i4:
                return _reader.ReadInt32();
            case ILOpCode.Ldc_i8:
                return _reader.ReadInt64();
            case ILOpCode.Ldc_r4:
                return _reader.ReadSingle();
            case ILOpCode.Ldc_r8:
                return _reader.ReadDouble();
            case ILOpCode.Ldc_i4_s:
                // Sign-extended to int, so ldc.i4.s and ldc.i4 both yield an int; an operand byte
                // of 0xFF gives -1.
                return (int)_reader.ReadSByte();
            case ILOpCode.Ldstr:
                // The operand token points into the user-string heap, and the decoded string is
                // returned.
                return ICSharpCode.Decompiler.Disassembler.ILParser.DecodeUserString(ref _reader, _metadata);
            case ILOpCode.Ldloc_s:
            case ILOpCode.Ldloca_s:
            case ILOpCode.Stloc_s:
            case ILOpCode.Ldloc:
            case ILOpCode.Ldloca:
            case ILOpCode.Stloc:
                // The decoded index is the position in the filtered locals list built in
                // ReadInstructions.
                return _locals[ICSharpCode.Decompiler.Disassembler.ILParser.DecodeIndex(ref _reader, opCode)];
            case ILOpCode.Ldloc_0:
            // Loads and stores of the same slot share one local object as their operand.
            case ILOpCode.Stloc_0:
                return _locals[0];
            case ILOpCode.Ldloc_1:
            case ILOpCode.Stloc_1:
                return _locals[1];
            case ILOpCode.Ldloc_2:
            case ILOpCode.Stloc_2:
                return _locals[2];
            case ILOpCode.Ldloc_3:
            case ILOpCode.Stloc_3:
                return _locals[3];

            case ILOpCode.Switch:
                // Reads a count followed by that many branch displacements.
                return ICSharpCode.Decompiler.Disassembler.ILParser.DecodeSwitchTargets(ref _reader);
            case ILOpCode.Ldfld:
            case ILOpCode.Ldflda:
            case ILOpCode.Stfld:
            case ILOpCode.Ldsfld:
            case ILOpCode.Ldsflda:
            case ILOpCode.Stsfld:
                // Instance and static field access both resolve to the same field wrapper.
                return ReadAndDecodeField();
            case ILOpCode.Ldtoken:
                return ReadLdToken();
            default:
                return null;
            }
        }
    }
}
