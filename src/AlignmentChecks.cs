/*
 * Uses reflection to compare managed struct layouts and enum constants with their native C
 * counterparts. GetUsedTypes gathers the sequential-layout value types and enums reachable from a
 * library type and sorts them. For those types, GetCheckCodeInC emits a C function that writes one
 * int64 per size, offset or constant, and GetCheckCodeInC2 emits a table of ALBELORTypeInfo-shaped
 * rows. CheckStructures and RunExtendCheck read the native results back and walk the same types
 * and fields. That only works because generation and checking both list fields in the order that
 * GetCheckFields sorts them. CheckStringMethods separately rejects DllImport methods that marshal
 * strings without the Ansi charset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using System.Diagnostics;


  
   // first created for struct align check, now also for A/V const and enums
   // (need assembly statics, because no virtual static members)

namespace ALBELOR.AV
{
    /// <summary>
    /// One layout record. A row with no Field holds a type size, a Field with Size -1 holds an enum
    /// constant in Value, and any other Field holds an offset and a size.
    /// </summary>
    public class ALBELORTypeInfo
    {
        public string Type;
        public string Field;
        public int Offset;
        public int Size;
        public long Value;
        public override string ToString() => 
            Type + ( Field != null ? "." + Field : null )
           + ( Offset > 0 ? " @"+Offset : null ) 
           + ( Size > 0 ? " #" + Size : null )
           + ( Value > 0 ? " $" + Value : null );
    }

    public class AlignmentChecks
    {
     private static TypeComparer _TypeComparer = new TypeComparer();
      private static string NewLine = Environment.NewLine;

        /// <summary>
        /// Starts from the nested types and from the return and parameter types of each public
        /// method of the given types. The visited list is shared across all of them, so a struct
        /// reached from several places is added only once, and recursive field chains end. Sorting
        /// makes the order stable, which the index-based comparison in CheckStructures depends on.
        /// </summary>
        public static Type[] GetUsedTypes(params Type[] libtypes)
        {
           List<Type> usedtypes = new List<Type>();
           List<Type> visitedtypes = new List<Type>();
           foreach (Type libtype in libtypes)
           {
               foreach (Type type in libtype.GetNestedTypes())
               {
                  CollectTypeInUse(usedtypes,visitedtypes, type);
               }
               foreach ( MethodInfo method in libtype.GetMethods() )
               {
                  CollectTypeInUse(usedtypes, visitedtypes, method.ReturnParameter.ParameterType );
                  foreach ( ParameterInfo param in method.GetParameters() )
                  {
                     CollectTypeInUse(usedtypes,visitedtypes,param.ParameterType);
                  }
               }
           }
           usedtypes.Sort(_TypeComparer );
           return usedtypes.ToArray();
        }

      /// <summary>
      /// Compares attributes by full name through CustomAttributeData, so no attribute instance is
      /// constructed. It returns the ToString of the first constructor argument of the first match,
      /// and null when there is no match.
      /// </summary>
      private static string GetCustomAttributeValue( MemberInfo target, Type attribute )
      {
         IList<CustomAttributeData> attributes = CustomAttributeData.GetCustomAttributes(target);
         foreach ( CustomAttributeData attr in attributes)
         {
            Type attrtype = attr.Constructor.DeclaringType;
            if (attrtype.FullName == attribute.FullName)
            {
               foreach ( CustomAttributeTypedArgument arg in attr.ConstructorArguments )
               {
                  return arg.Value.ToString();
               }
            }
         }
         return null;
      }
       public static bool IsExcluded(MemberInfo target) => HasCustomAttribute(target, typeof(ExcludeAttribute));

      /// <summary>
      /// Uses the same full-name matching as GetCustomAttributeValue but only reports whether a
      /// match exists.
      /// </summary>
      private static bool HasCustomAttribute( MemberInfo target, Type attribute )
      {
         IList<CustomAttributeData> attributes = CustomAttributeData.GetCustomAttributes(target);
         foreach ( CustomAttributeData attr in attributes)
         {
            Type attrtype = attr.Constructor.DeclaringType;
            if (attrtype.FullName == attribute.FullName)
            {
               return true;
            }
         }
         return false;
      }

        /// <summary>
        /// The candidate is marked visited before it is filtered, so a rejected type is never
        /// examined again. Reference types, primitives and Void stop here. Auto-layout non-enums,
        /// compiler-generated names starting with "&lt;" and types marked Exclude are dropped
        /// unless they carry Include, which overrides all three. Accepted structs then recurse into
        /// every instance field, so embedded structs are collected too.
        /// </summary>
        private static void CollectTypeInUse(List<Type> usedtypes, List<Type> visitedtypes, Type candidate)
        {
            candidate = ReduceTypeFromPointerOrRefType(candidate);
            if (visitedtypes.Contains(candidate))
              return;
            visitedtypes.Add(candidate);
            if (!candidate.IsValueType || candidate.IsPrimitive || candidate.Name == "Void")
              return;
            if ((candidate.IsAutoLayout && !candidate.IsEnum || (candidate.Name.StartsWith("<") || HasCustomAttribute(candidate, typeof(ExcludeAttribute)))) && !HasCustomAttribute(candidate, typeof(IncludeAttribute)))
              return;
            usedtypes.Add(candidate);
            foreach (FieldInfo fieldinfo in candidate.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
              CollectTypeInUse(usedtypes, visitedtypes, fieldinfo.FieldType);
        }

        /// <summary>
        /// Strips trailing '*' or '&amp;' from the full name and recurses. For example,
        /// "Ns.AVFrame**" becomes "Ns.AVFrame*" and then "Ns.AVFrame". The type's own assembly is
        /// searched first, and Type.GetType with throwOnError true raises an exception if the name
        /// is still not found.
        /// </summary>
        private static Type ReduceTypeFromPointerOrRefType(Type paramtype)
        {
           string name = paramtype.FullName;
           int i = name.Length-1;
           char c = name[i];
           if ( c != '*' && c != '&' )
             return paramtype;
           name = name.Substring(0,i);
           Type reducedtype = paramtype.Assembly.GetType(name) ?? Type.GetType(name,true);
           return ReduceTypeFromPointerOrRefType( reducedtype );
        }


      /// <summary>
      /// When called with NULL, the emitted function only returns the entry count. Otherwise it
      /// fills one int64 per entry in the same order. For example, a struct with two fields plus an
      /// enum with three values yields 1 + 2 + 3 = 6.
      /// </summary>
      public static string GetCheckCodeInC(string funcname, params Type[] types)
      {
         StringBuilder sb = new StringBuilder();
         sb.Append( "int "+funcname+"( int64_t* sizeptr )\n{\n    if ( sizeptr != NULL )\n    {\n" );
         int usedindex=0;
         foreach ( Type type in types )
         {
            usedindex += EnumerateOffsets(sb,type);
         }
         sb.Append("    }\n    return "+usedindex+";\n}\n" );
	 return sb.ToString();
      }

      /// <summary>
      /// Produces three row shapes. A type row uses sizeof. An enum row keeps Size -1 and casts the
      /// constant itself to long long. A field row uses offsetof and takes sizeof of the member
      /// through a null pointer cast, which is evaluated at compile time.
      /// </summary>
      private static string GetCCode( ALBELORTypeInfo t )
      {
         var type = $"\"{t.Type}\"";
         var func = $"\"{t.Field}\"";
         return t.Field == null ? $"{type}, NULL, 0, sizeof({t.Type}), 0LL" :
            t.Size < 0 ? $"{type}, {func}, 0, {t.Size}, (long long){t.Field}" :
            $"{type}, {func}, offsetof({t.Type},{t.Field}), sizeof((({t.Type} *)0)->{t.Field}), 0LL";
      }

      /// <summary>
      /// The table ends with an all-NULL row, which native code can treat as an end marker.
      /// </summary>
      public static string GetCheckCodeInC2(string funcname, ALBELORTypeInfo[] infos) {
         return "\n" +
            "NativeALBELORTypeInfo albelorTypeInfos[] = {\n" +
              string.Join(NewLine, infos.Select(i => @"        { " + GetCCode(i) + @" }, ")) +
            "\n        { NULL, NULL, 0, 0, 0LL }" +
            "\n      };\n" +
            "\n" +
            "NativeALBELORTypeInfo* "+funcname+"( void ) {\n    return albelorTypeInfos;\n}\n";
      }

      /// <summary>
      /// Read only by the StringBuilder overload of EnumerateEnumValues, where it only causes the
      /// enum name to be traced.
      /// </summary>
      [AttributeUsage(AttributeTargets.Enum)]
      public class ConstantAttribute : Attribute {};

      public class ExcludeAttribute : Attribute { }

      /// <summary>
      /// On a type, Include overrides the exclusion rules in CollectTypeInUse. RealName, when set,
      /// replaces the type name in IncludeName and the field name in GetNativeFieldName.
      /// </summary>
      public class IncludeAttribute : Attribute
      {
         public IncludeAttribute() {}
         public IncludeAttribute(string realName) { RealName = realName; }
         public string RealName;
      }

      /// <summary>
      /// Orders types by short name, case-insensitive and culture-invariant. Full name breaks ties,
      /// so types with the same name in different namespaces still get a fixed order.
      /// </summary>
      private class TypeComparer : IComparer<Type>
      {
         public int Compare(Type x, Type y)
         {
            int cmp = CompareString(x.Name, y.Name);
            if ( cmp == 0 )
               cmp = CompareString(x.FullName, y.FullName);
            return cmp;
         }

         private static int CompareString(string a, string b) =>
            string.Compare(a, b, true, System.Globalization.CultureInfo.InvariantCulture);
      }

     public unsafe delegate int ALBELORSizeStructsDelegate(long* sizeinfos);
     
     /// <summary>
     /// Fields whose native names really end in "_ptr". Any other field ending in "_ptr" has that
     /// suffix removed by GetNativeFieldName.
     /// </summary>
     private static List<string> ptrexceptions = new List<string>
      {
        "cur_ptr",
        "buf_ptr",
        "checksum_ptr",
        "vbv_delay_ptr",
        "last_picture_ptr",
        "next_picture_ptr",
        "current_picture_ptr"
      };

      /// <summary>
      /// The first call passes null to get the entry count. The second call passes the pinned
      /// array, which the native side fills. The dump prints 30 values per row, prefixed with the
      /// row's first index such as "030", and puts an extra space before every tenth value.
      /// </summary>
      public unsafe static void CheckStructures(Type libtype, ALBELORSizeStructsDelegate aclsizestructs)
      {
         int checks = aclsizestructs(null);
         var sizestoreceive = new long[checks];
         fixed (long* ptr = sizestoreceive)
         { aclsizestructs(ptr); }
         var output = new StringBuilder();
         output.Append( sizestoreceive.Length );
         for ( int i=0; i<sizestoreceive.Length; ++i )
         {
            if ( i % 30 == 0 ) output.Append( $"{NewLine}  {i:000}  ");
            if ( i % 10 == 0 ) output.Append( " " );
            output.Append( $"{sizestoreceive[i]:0000} " );
         }
         output.Append(NewLine);
         // Stays true only while every compared value matches. The &= keeps checking the remaining
         // types after a failure, so the report lists every mismatch. Index is shared across types
         // because the native values form one flat sequence.
         bool containsBadOffsets = true;
         Type[] usedtypes = GetUsedTypes(libtype);
         int index = 0;
			foreach ( Type type in usedtypes )
			{
               containsBadOffsets &= CheckOffsets(type, sizestoreceive, ref index, output);
			}
         // On any mismatch, the full dump and findings are written to checkresult.txt in the
         // current directory, the path is traced, and the check throws.
         if ( !containsBadOffsets )
         {
            string outtext = output.ToString();
            System.Diagnostics.Trace.WriteLine(outtext);
            var path = Path.GetFullPath("checkresult.txt");
            File.WriteAllText(path,outtext);
            System.Diagnostics.Trace.WriteLine(path);
            throw new Exception("structure alignment check failed for "+libtype.FullName);
         }
         System.Diagnostics.Trace.WriteLine($"alignment check ok for {usedtypes.Length} types in {libtype.FullName} checks:{checks} last:{index}");
      }

      private static int EnumerateOffsets( StringBuilder sb, Type type ) =>
         type.IsEnum ? EnumerateEnumValues( sb, type ) :
         EnumerateStructOffsets( sb, type );

      public static IEnumerable<ALBELORTypeInfo> EnumerateTypeInfos(Type type) =>
         type.IsEnum ? EnumerateEnumValues(type) :
         EnumerateStructOffsets(type);

      /// <summary>
      /// Size -1 matches the enum rows that GetCCode emits, so RunExtendCheck compares those rows
      /// field by field.
      /// </summary>
      private static IEnumerable<ALBELORTypeInfo> EnumerateEnumValues(Type type)
      {
         List<FieldInfo> fields = GetCheckStaticFields( type );
         foreach ( FieldInfo @field in fields )
         {
            if ( HasCustomAttribute(@field,typeof(ExcludeAttribute)) ) continue;
            object rawval = @field.GetRawConstantValue();
            // GetRawConstantValue returns the underlying integral value. Convert.ToInt64 widens
            // it, but it throws OverflowException for an unsigned value above long.MaxValue.
            long value = Convert.ToInt64(rawval);
				yield return new ALBELORTypeInfo {
					Type = type.Name,
					Field = field.Name,
               Size = -1,
					Value = value
				};
            }
      }

      /// <summary>
      /// Emits each constant under its bare member name, because the type name is commented out.
      /// The C side therefore needs a symbol with exactly that name. Fields arrive sorted by value,
      /// which is the same order CheckOffsetsInEnum reads them.
      /// </summary>
      private static int EnumerateEnumValues( StringBuilder sb, Type type )
      {
         int usedindex = 0;
         bool asConstant = HasCustomAttribute(type,typeof(ConstantAttribute));
         if ( asConstant )
            Trace.WriteLine( type.FullName );
         List<FieldInfo> fields = GetCheckStaticFields( type );
         foreach ( FieldInfo @field in fields )
         {
            if ( HasCustomAttribute(@field,typeof(ExcludeAttribute)) ) continue;
            string name = field.Name;
            string fullname = name;
            sb.Append("*sizeptr++ = (int64_t)( /*"+type.Name+".*/"+fullname+" );"+NewLine );
            ++usedindex;
         }
         return usedindex;
      }
      /// <summary>
      /// Yields a size row for the type first, then one row per field in offset order. When the
      /// native name differs from the field name, the size comes from a public property with the
      /// native name. For example, field "frame_ptr" takes its size from property "frame", so that
      /// property must exist.
      /// </summary>
      private static IEnumerable<ALBELORTypeInfo> EnumerateStructOffsets(Type type) {
            yield return new ALBELORTypeInfo {
               Type = type.Name,
               Size = Marshal.SizeOf(type)
            };
			List<FieldInfo> fields = GetCheckInstanceFields( type );
			foreach ( FieldInfo @field in fields )
			{
				string nativename = GetNativeFieldName(@field);
            var fieldtype = field.FieldType;
            if ( nativename != field.Name )
            {
               var prop = type.GetProperty(nativename);
               fieldtype = prop.PropertyType;
            }
				yield return new ALBELORTypeInfo {
					Type = type.Name,
					Field = GetNativeFieldName(field),
					Offset = GetFieldOffset( type, field ),
					Size = GetFieldSize(fieldtype)
				};
			}
      }

      /// <summary>
      /// Enums use the size of their underlying type, and classes count as one pointer, which is 8
      /// bytes in a 64-bit process. Everything else uses the marshaled size.
      /// </summary>
      private static unsafe int GetFieldSize( Type fieldType )
      {
         if (fieldType.IsEnum )
         {
            Type basetype = fieldType.GetEnumUnderlyingType();
            return Marshal.SizeOf(basetype);
         }
         if (fieldType.IsClass )
            return sizeof(nint);
         return Marshal.SizeOf(fieldType);
      }

      /// <summary>
      /// Writes sizeof first and then one offsetof per field, in the same order and count that
      /// CheckOffsetsInStruct consumes.
      /// </summary>
      private static int EnumerateStructOffsets( StringBuilder sb, Type type )
      {
         int usedindex = 0;
         string tsize = Marshal.SizeOf(type).ToString();
         sb.Append("*sizeptr++ = sizeof( "+type.Name+" );"+NewLine );
         ++usedindex;
			List<FieldInfo> fields = GetCheckInstanceFields( type );
			foreach ( FieldInfo @field in fields )
			{
				string nativename = GetNativeFieldName(@field);
            sb.Append("*sizeptr++ = offsetof( "+type.Name+", " + nativename+ " );"+NewLine );
            ++usedindex;
			}
         return usedindex;
      }

		/// <summary>
		/// RealName from an Include attribute on the type wins; otherwise the short type name is
		/// used.
		/// </summary>
		public static string IncludeName(Type type)
		{
			object[] attrs = type.GetCustomAttributes( typeof(IncludeAttribute), false);
			foreach ( IncludeAttribute attr in attrs )
			{
				if ( attr?.RealName != null ) return attr.RealName; // only 1 per type anyway
			}
			return type.Name;
		}

		/// <summary>
		/// An Include RealName takes precedence. Otherwise a "_ptr" suffix is removed unless the
		/// name is in ptrexceptions, so "frame_ptr" becomes "frame" while "buf_ptr" stays
		/// unchanged.
		/// </summary>
		private static string GetNativeFieldName( FieldInfo fieldinfo )
		{
			string name = fieldinfo.Name;
			string nativename = name;
			object[] attrs = fieldinfo.GetCustomAttributes( typeof(IncludeAttribute), false);
			foreach ( IncludeAttribute attr in attrs )
			{
				if ( attr?.RealName != null ) return attr.RealName; // only 1 per field anyway
			}
			if ( nativename.EndsWith("_ptr") && !ptrexceptions.Contains(nativename) ) {
			return nativename.Substring(0,nativename.Length-("_ptr".Length));
		}
         return nativename;
		}

		/// <summary>
		/// Returns true when every value checked for this type matches, and advances index past the
		/// entries it consumed.
		/// </summary>
		private static bool CheckOffsets( Type type, long[] sizes, ref int index, StringBuilder output )
		{
            bool containsBadOffsets;
            if ( type.IsEnum )
              containsBadOffsets = CheckOffsetsInEnum(type,sizes,ref index,output);
            else
              containsBadOffsets = CheckOffsetsInStruct(type,sizes,ref index,output);
			return containsBadOffsets;
		}
		/// <summary>
		/// Compares each constant, in value order, with the next native value. If the native values
		/// run out, it stops and reports failure.
		/// </summary>
		private static bool CheckOffsetsInEnum( Type type, long[] sizes, ref int index, StringBuilder output )
		{
			bool containsBadOffsets = true;
			output.Append($"checking {type.Name} #{index}"+NewLine);

			List<FieldInfo> fields = GetCheckStaticFields( type );
			foreach ( FieldInfo @field in fields )
			{
            if ( HasCustomAttribute(@field,typeof(ExcludeAttribute)) ) continue;
				string name = field.Name;
				object rawval = @field.GetRawConstantValue();
				long value = Convert.ToInt64(rawval);
				if ( !CheckIndex(index, sizes, output) )
				{
					containsBadOffsets = false;
					break;
				}
				if ( value != sizes[index] )
				{
					output.Append("  ? enum "+name+" #"+index+" @"+value+" native:"+sizes[index]+NewLine);
					containsBadOffsets = false;
				}
				++index;
			}
			return containsBadOffsets;
		}

		/// <summary>
		/// If the native values are already used up when the type starts, it returns false without
		/// advancing index. Otherwise one entry is consumed for the size and one for each field
		/// offset.
		/// </summary>
		private static bool CheckOffsetsInStruct( Type type, long[] sizes, ref int index, StringBuilder output )
		{
			bool containsBadOffsets = true;

			long tsize = Marshal.SizeOf(type);
			output.Append("checking "+type.Name+" #"+index+NewLine);
			if ( !CheckIndex(index, sizes, output) ) return false;
			if ( tsize != sizes[index] )
			{
				output.Append("  ? sizeof "+type.Name+" #"+index+" size:"+tsize+" native:"+sizes[index]+NewLine);
				containsBadOffsets = false;
			}
			++index;

			List<FieldInfo> fields = GetCheckInstanceFields( type );
			foreach ( FieldInfo @field in fields )
			{
				string name = field.Name;
				long fieldoffset = GetFieldOffset( type, field );
				if ( !CheckIndex(index, sizes, output) )
				{
					containsBadOffsets = false;
					break;
				}
				if ( fieldoffset != sizes[index] )
				{
					output.Append("    ? "+name+" #"+index+" @"+fieldoffset+" native:"+sizes[index]+NewLine);
					containsBadOffsets = false;
				}
				else
					output.Append("      "+name+" #"+index+" @"+fieldoffset+NewLine);
				++index;
			}
			return containsBadOffsets;
		}

		/// <summary>
		/// Guards every read of sizes, and appends a note to the report when index passes the end.
		/// </summary>
		private static bool CheckIndex( int index, long[] sizes, StringBuilder output )
		{
			if ( index >= sizes.Length )
			{
				output.Append(" ? index "+index+" out of range for sizes"+NewLine);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Marshal.OffsetOf reports the marshaled (unmanaged) layout, which is what the native
		/// offsetof values are compared with.
		/// </summary>
		private static int GetFieldOffset( Type type, FieldInfo fieldinfo ) => Marshal.OffsetOf(type,fieldinfo.Name).ToInt32();

		private static List<FieldInfo> GetCheckInstanceFields(Type type) => GetCheckFields(type,BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance );
		private static List<FieldInfo> GetCheckStaticFields(Type type) => GetCheckFields(type,BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static );

		/// <summary>
		/// Excluded fields are removed and the rest are sorted, so the order no longer depends on
		/// GetFields, whose order is unspecified. Generator and checker therefore see the same
		/// sequence.
		/// </summary>
		private static List<FieldInfo> GetCheckFields(Type type, BindingFlags binding)
		{
			List<FieldInfo> fields = new List<FieldInfo>(type.GetFields( binding ));
			fields = fields.FindAll( field => !HasCustomAttribute(field, typeof(ExcludeAttribute)) );
			fields.Sort( new FieldByOffsetComparer(type) );
			return fields;
		}

		/// <summary>
		/// Enum fields are ordered by raw constant, which works because all constants of one enum
		/// share a boxed underlying type. Struct fields are ordered by marshaled offset.
		/// </summary>
		private class FieldByOffsetComparer : IComparer<FieldInfo>
		{
			private readonly Type Type;
			private readonly bool IsEnum;
			public FieldByOffsetComparer( Type type )
			{
				Type = type;
				IsEnum = type.IsEnum;
			}
			public int Compare(FieldInfo x, FieldInfo y)
			{
				int cmp;
				if ( IsEnum )
				{
					object xval = x.GetRawConstantValue();
					object yval = y.GetRawConstantValue();
					cmp = ((IComparable) xval).CompareTo((IComparable) yval);
				}
				else
					cmp =  GetFieldOffset(Type,x).CompareTo(GetFieldOffset(Type,y));
				return cmp;
			}
		}

		public static void CheckStringMethods( Type type )
		{
			MethodInfo[] methods = type.GetMethods( BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static );
			foreach ( MethodInfo method in methods )
				CheckMethod(method);
		}

		/// <summary>
		/// Only DllImport methods are checked. A char parameter always throws. A string parameter
		/// or return value is accepted only when CharSet is Ansi.
		/// </summary>
		private static void CheckMethod( MethodInfo method )
		{
			object[] dllattrs = method.GetCustomAttributes(typeof(DllImportAttribute),false);
			if ( dllattrs.Length == 0 ) return;
			if ( dllattrs.Length > 1 ) throw new Exception();
			ParameterInfo[] paramlist = method.GetParameters();
			bool bad = false;
			foreach ( ParameterInfo param in paramlist )
			{
				if ( param.ParameterType == typeof(string) ) bad = true;
				if ( param.ParameterType == typeof(char) )  throw new Exception();
			}
			if ( method.ReturnType == typeof(string) ) bad = true;
			if ( !bad ) return;
			DllImportAttribute dllattr = (DllImportAttribute) dllattrs[0];
			if ( dllattr.CharSet == CharSet.Ansi ) return;
			throw new Exception("method without ansi charset for string, use utils.marshalstring for possible utf8 filenames: "+method.Name);
		}

      /// <summary>
      /// Each managed record must have a native row with the same Type and Field, where the size
      /// row has a null Field, or the check throws at once. Mismatched offset, size or value are
      /// counted and written to Debug, and any count above zero throws at the end. Native rows
      /// without a managed record are not examined.
      /// </summary>
      internal static void RunExtendCheck() {
         var nativeinfos = Interop.Lib.GetNativeTypeInfos();
         
         Type[] usedtypes = GetUsedTypes(typeof(Interop.Lib));
         var alltypeinfos = usedtypes.SelectMany(EnumerateTypeInfos).ToArray();
         int ndiffs = 0;
         foreach ( var mti in alltypeinfos ) {
            var nati = nativeinfos.FirstOrDefault(t => t.Type==mti.Type && t.Field==mti.Field)
               ?? throw new Exception($"cannot find native equivalent of {mti}");
            if ( nati.Offset != mti.Offset || nati.Size != mti.Size || nati.Value != mti.Value ) {
               Debug.WriteLine(mti+" != "+nati);
               ++ndiffs;
            }
         }
			if ( ndiffs > 0 )
				throw new Exception($"managed and native structures do not match, diffs:{ndiffs}");
      }
	}
}
