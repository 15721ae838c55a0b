/*
 * Uses reflection to find exactly one non-generic method declared on a type, matching its name,
 * static-ness and exact return and parameter types. Unsupported signatures are rejected. The
 * method's managed body is then sorted into one of four kinds: an unstripping-failure stub, an
 * Il2CppInterop generated method with a method-info pointer field, another managed body, or no
 * body. Each outcome is reported through the status value, and success also yields a
 * RoutineDeclaration.
 */
using Il2CppInterop.Common;
using System;
using System.Reflection;

namespace Dortelio.Sons {
public static class RoutineInspection {
  public static bool TryInspect(Type declaringType, string name,
      bool isStatic, Type returnType, Type[] parameterTypes,
      out RoutineDeclaration declaration, out RoutineInspectionStatus status) {
    // Sets these defaults first, so every early return leaves declaration null. Null inputs report
    // InvalidSignature.
    declaration = null;
    status = RoutineInspectionStatus.InvalidSignature;
    if (declaringType == null || string.IsNullOrEmpty(name) ||
        returnType == null || parameterTypes == null) {
      return false;
    }

    try {
      // Checks and compares a copy, so every step sees the same elements. A null element returns
      // before the generic checks, so it still reports InvalidSignature.
      var expected = (Type[])parameterTypes.Clone();
      foreach (var type in expected) {
        if (type == null) {
          return false;
        }
      }
      if (declaringType.IsGenericType || declaringType.ContainsGenericParameters ||
          returnType.ContainsGenericParameters) {
        status = RoutineInspectionStatus.UnsupportedSignature;
        return false;
      }
      foreach (var type in expected) {
        if (type.ContainsGenericParameters) {
          status = RoutineInspectionStatus.UnsupportedSignature;
          return false;
        }
      }
      var flags = BindingFlags.DeclaredOnly | BindingFlags.Public |
          BindingFlags.NonPublic | BindingFlags.Instance |
          BindingFlags.Static;
      MethodInfo match = null;
      ParameterInfo[] matchedParameters = null;
      foreach (var candidate in declaringType.GetMethods(flags)) {
        // Types must be equal, not assignable. A method returning string does not match a
        // requested object return type.
        if (candidate.DeclaringType != declaringType ||
            !string.Equals(candidate.Name, name, StringComparison.Ordinal) ||
            candidate.IsStatic != isStatic ||
            candidate.ReturnType != returnType ||
            candidate.IsGenericMethod) {
          continue;
        }
        var parameters = candidate.GetParameters();
        if (parameters.Length != expected.Length) {
          continue;
        }
        var complete = true;
        for (var i = 0; i < expected.Length; i++) {
          complete &= parameters[i].ParameterType == expected[i];
        }
        if (!complete) {
          continue;
        }
        // A second full match stops the search at once with Ambiguous and returns neither method.
        if (match != null) {
          status = RoutineInspectionStatus.Ambiguous;
          return false;
        }
        match = candidate;
        matchedParameters = parameters;
      }
      if (match == null) {
        status = RoutineInspectionStatus.MethodMissing;
        return false;
      }
      // Varargs, or any required or optional custom modifier on the return value or a parameter,
      // gives UnsupportedSignature.
      if ((match.CallingConvention & CallingConventions.VarArgs) != 0 ||
          HasModifiers(match.ReturnParameter)) {
        status = RoutineInspectionStatus.UnsupportedSignature;
        return false;
      }
      foreach (var parameter in matchedParameters) {
        if (HasModifiers(parameter)) {
          status = RoutineInspectionStatus.UnsupportedSignature;
          return false;
        }
      }

      var body = match.GetMethodBody();
      // A method with no body, such as an abstract one, keeps BodyUnavailable and has no mapping
      // field.
      var bodyKind = RoutineBodyKind.BodyUnavailable;
      string mappingField = null;
      if (body != null) {
        // The stub test runs first, so a stub is never classed as a generated mapping.
        if (IsUnstrippingFailure(match, body)) {
          bodyKind = RoutineBodyKind.UnsupportedUnstrippingStub;
        } else {
          var mapping = Il2CppInteropUtils
              .GetIl2CppMethodInfoPointerFieldForGeneratedMethod(match);
          mappingField = mapping?.Name;
          bodyKind = mapping == null
              ? RoutineBodyKind.OtherManagedBody
              : RoutineBodyKind.GeneratedMethodMapping;
        }
      }
      declaration = new RoutineDeclaration(match, bodyKind, mappingField);
      status = RoutineInspectionStatus.Inspected;
      return true;
    } catch (Exception) {
      status = RoutineInspectionStatus.InspectionFailed;
      return false;
    }
  }

  private static bool HasModifiers(ParameterInfo parameter) {
    return parameter.GetRequiredCustomModifiers().Length != 0 ||
        parameter.GetOptionalCustomModifiers().Length != 0;
  }

  /// <summary>
  /// Returns true only for a body with no exception clauses that does nothing but these steps: load
  /// a string whose text is the unstripping-failure message, alone or followed by a colon;
  /// construct NotSupportedException through its single-string constructor; throw; and optionally
  /// end with one more expected byte. Zero bytes between steps are skipped.
  /// </summary>
  private static bool IsUnstrippingFailure(MethodInfo method,
      MethodBody body) {
    if (body.ExceptionHandlingClauses.Count != 0) {
      return false;
    }
    var il = body.GetILAsByteArray();
    if (il == null) {
      return false;
    }
    var offset = 0;
    void SkipNops() {
      while (offset < il.Length && il[offset] == 0) {
        offset++;
      }
    }
    // Take advances past the byte even on a mismatch. Every caller then returns false, so the
    // moved offset has no effect.
    bool Take(byte opcode) {
      SkipNops();
      return offset < il.Length && il[offset++] == opcode;
    }
    if (!Take(0x72) || il.Length - offset < 4) {
      return false;
    }
    var message = method.Module.ResolveString(
        BitConverter.ToInt32(il, offset));
    offset += 4;
    if (message != "Method unstripping failed" &&
        !message.StartsWith("Method unstripping failed:",
            StringComparison.Ordinal)) {
      return false;
    }
    if (!Take(0x73) || il.Length - offset < 4) {
      return false;
    }
    var callee = method.Module.ResolveMethod(BitConverter.ToInt32(il, offset));
    offset += 4;
    var calleeParameters = callee?.GetParameters();
    // When callee is null, the type test fails first, so calleeParameters is never read.
    if (!(callee is ConstructorInfo) ||
        callee.DeclaringType != typeof(NotSupportedException) ||
        calleeParameters.Length != 1 ||
        calleeParameters[0].ParameterType != typeof(string) || !Take(0x7A)) {
      return false;
    }
    SkipNops();
    if (offset < il.Length && il[offset] == 0x2A) {
      offset++;
    }
    SkipNops();
    // Any byte left over means the body does more than throw, so it is not a stub.
    return offset == il.Length;
  }
}

/// <summary>
/// The module version id and metadata token are captured at construction. Together they identify
/// the method within one specific module build.
/// </summary>
public sealed class RoutineDeclaration {
  internal RoutineDeclaration(MethodInfo method, RoutineBodyKind bodyKind,
      string mappingField) {
    Method = method;
    BodyKind = bodyKind;
    NativeMappingFieldName = mappingField;
    ModuleVersionId = method.Module.ModuleVersionId;
    ManagedMetadataToken = method.MetadataToken;
  }

  public MethodInfo Method {
    get;
  }
  public RoutineBodyKind BodyKind {
    get;
  }
  public string NativeMappingFieldName {
    get;
  }
  public Guid ModuleVersionId {
    get;
  }
  public int ManagedMetadataToken {
    get;
  }
}
}
