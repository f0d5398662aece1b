/*
 * Defines the abstract base of a clip tree and a reflection-driven self-check for it. Each clip
 * has a Length in its own time units, a StartInParent in its parent's time and an optional Parent.
 * Clock values are converted between clip, parent and absolute time by recursing up the Parent
 * chain, with virtual length-scaling hooks letting subclasses change the time scale. State is
 * serialized field by field through Json.NET. The self-check finds every concrete exported Clip
 * subclass in the loaded non-dynamic assemblies and builds an instance with non-default persistent
 * fields. It round-trips that instance through JSON, compares it field by field and runs assertion
 * tests on nested containers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using System.Reflection;
using System.Diagnostics;
using ALBELOR.AV.Util;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
    /// <summary>
    /// Json.NET serializes every field, public or private, and no properties; fields marked
    /// JsonIgnore are skipped. This includes the auto-property's backing field for StartInParent,
    /// so that value round-trips too.
    /// </summary>
    [JsonObject(MemberSerialization.Fields)]
    public abstract class Clip : IDisposable
    {
        /// <summary>
        /// Sample values per type used by the self-check; filled only by CheckTypes, so
        /// CreateObjectForType and GetNonDefaultValue need CheckTypes to have run first. Types not
        /// listed are built on demand and cached here.
        /// </summary>
        static Dictionary<Type, object> NonDefaultValues;
        /// <summary>
        /// Each call takes members declared directly on one type; GetBaseTypeChain supplies the
        /// base types so inherited private fields are reached too.
        /// </summary>
        const BindingFlags BindingFlagsAllInstanceDeclared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Unique per instance and excluded from both JSON and the self-check, so a deserialized
        /// clip gets a fresh Id from the constructor.
        /// </summary>
        [IgnoreInTypeCheck]
        [JsonIgnore]
        public int Id;
        [IgnoreInTypeCheck]
        [JsonIgnore]
        public Object Tag;
        /// <summary>
        /// Shared counter behind Id; only changed through Interlocked so concurrent constructions
        /// never get the same Id.
        /// </summary>
        static int LastId;
        /// <summary>
        /// Not serialized but still checked: CheckType copies it into the round-tripped clip so the
        /// Target property compares equal.
        /// </summary>
        [JsonIgnore]
        Target _Target;
        [JsonIgnore]
        AVRational _TimeBase;
        [IgnoreInTypeCheck]
        protected bool _DebugMode;
        /// <summary>
        /// Nesting depth of GetNonDefaultValue; beyond 300 an attached debugger is broken into,
        /// which catches types whose fields lead back to themselves.
        /// </summary>
        static int Depth;
        /// <summary>
        /// Excluded from JSON and from comparisons, so ObjectsAreEqual never walks back up the
        /// tree.
        /// </summary>
        [IgnoreInTypeCheck]
        [JsonIgnore]
        public Clip Parent;
        protected double _Length;
        bool _Disposed;

        [IgnoreInTypeCheck]
        public abstract bool HasAudio { get; }
        [IgnoreInTypeCheck]
        public abstract bool HasVideo { get; }

        /// <summary>
        /// Returns default(T) for a runtime Type: null for reference types, a zeroed value for
        /// value types. Example: int gives 0.
        /// </summary>
        public static object GetDefault(Type t)
        {
            return typeof(Clip).GetMethod("GetDefaultGeneric").MakeGenericMethod(t).Invoke(null, null);
        }

        public static T GetDefaultGeneric<T>()
        {
            return default(T);
        }

        /// <summary>
        /// Builds a sample object whose persistent fields all differ from their defaults. Arrays
        /// become one-element arrays holding a non-default element. Other types are created through
        /// their parameterless constructor, which may be non-public; then each persistent field,
        /// including inherited ones, is overwritten based on the value that constructor left.
        /// </summary>
        static object CreateObjectForType(Type type)
        {
            if (type.IsArray)
            {
                var inst = Activator.CreateInstance(type, 1);
                var instArray = inst as Array;
                var elementType = type.GetElementType();
                var elementVal = GetNonDefaultValue(elementType, GetDefault(elementType));
                instArray.SetValue(elementVal, 0);
                return inst;
            }

            var result = Activator.CreateInstance(type, true);
            foreach (var f in GetFieldsRecursive(type).Where(MemberIsPersistent).ToArray())
            {
                f.SetValue(result, GetNonDefaultValue(f.FieldType, f.GetValue(result)));
            }
            return result;
        }

        static Clip()
        {
        }

        /// <summary>
        /// Entry point for the self-check; failures are traced, with loader exceptions for
        /// type-load errors, and then rethrown.
        /// </summary>
        static void RunAllChecks()
        {
            try
            {
                SimpleJsonTests();
                CheckTypes();
                RunTests();
            }
            catch (System.Reflection.ReflectionTypeLoadException ex)
            {
                Trace.WriteLine("error checking types in av.clip");
                if (ex.LoaderExceptions != null)
                    foreach (var e in ex.LoaderExceptions)
                        Trace.WriteLine("loader exception: " + e);
                if (ex.InnerException != null)
                    Trace.WriteLine("inner exception: " + ex.InnerException);
                throw;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error checking types in av.clip: " + ex);
                throw;
            }
        }

        /// <summary>
        /// Sanity check that Json.NET's dynamic JToken access works; the asserts only run in debug
        /// builds.
        /// </summary>
        static void SimpleJsonTests()
        {
            dynamic obj = Newtonsoft.Json.Linq.JToken.Parse(@"{""Name"":""Alex"",""Company"":""Sample Corp"",
                        ""Entered"":""2012-03-16T00:03:33.245-10:00""}");
            var s = (string)obj.Name;
            var s2 = (string)obj.Company;
            var d = (DateTime)obj.Entered;
            Debug.Assert(s == "Alex", "name == \"Alex\"");
            Debug.Assert(s2 == "Sample Corp", "company == \"Sample Corp\"");
        }

        static void CheckTypes()
        {
            var interpolationCurve = new InterpolationCurve();
            interpolationCurve.AddSection(10, 2, 3);
            var h264Target = Target.H264;
            NonDefaultValues = new Dictionary<Type, object>
            {
                { typeof(int), 1 },
                { typeof(String), "x" },
                { typeof(bool), true },
                { typeof(double), 3.1415 },
                { typeof(float), 3.1415f },
                { typeof(Decimal), 1.0m },
                { typeof(short), (short) 1 },
                { typeof(long), (long) 1 },
                { typeof(byte), (byte) 1 },
                { typeof(char), (char) 1 },
                { typeof(UInt16), (UInt16) 1 },
                { typeof(UInt64), (UInt64) 1},
                { typeof(InterpolationCurve), interpolationCurve },
                { typeof(Clip), new DummyClip(3,4) },
                { typeof(Target), h264Target },
                { typeof(AVRational), new AVRational{num=5, den=6} }
            };

            // Exported types only; dynamic assemblies are skipped by AssemblyIsRelevantForCheck
            // because GetExportedTypes cannot be used on them.
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().Where(AssemblyIsRelevantForCheck).SelectMany(a => a.GetExportedTypes()).Where(t => t.IsSubclassOf(typeof(Clip)) && !t.IsAbstract).ToArray())
            {
                CheckType(type);
            }
        }

        static bool AssemblyIsRelevantForCheck(Assembly arg)
        {
            return !arg.IsDynamic;
        }

        static IEnumerable<Type> GetBaseTypeChain(Type type)
        {
            while (type != null)
            {
                yield return type;
                type = type.BaseType;
            }
        }

        static IEnumerable<PropertyInfo> GetPropertiesRecursive(Type type)
        {
            return from t in GetBaseTypeChain(type) from p in t.GetProperties(BindingFlagsAllInstanceDeclared) select p;
        }

        static IEnumerable<FieldInfo> GetFieldsRecursive(Type type)
        {
            return from t in GetBaseTypeChain(type) from f in t.GetFields(BindingFlagsAllInstanceDeclared) select f;
        }

        static bool MemberIsPersistent(MemberInfo mi)
        {
            return !mi.GetCustomAttributes(typeof(IgnoreInTypeCheckAttribute), false).Any();
        }

        /// <summary>
        /// Deep structural comparison. Nulls equal only each other, differing runtime types are
        /// unequal, and value types use Equals. Enumerables are compared element by element in
        /// order and must have the same count, so strings are compared character by character.
        /// Other objects are compared on every persistent, non-JsonIgnore field, recursing.
        /// </summary>
        public static bool ObjectsAreEqual(object a, object b)
        {
            if (a == null || b == null) return a == null && b == null;
            var aType = a.GetType();
            var bType = b.GetType();

            if (aType != bType) return false;

            if (aType.IsValueType) return object.Equals(a,b);

            if (aType.GetInterfaces().Contains(typeof(System.Collections.IEnumerable)))
            {
                var aEnumerator = ((System.Collections.IEnumerable) a).GetEnumerator();
                var bEnumerator = ((System.Collections.IEnumerable) b).GetEnumerator();
                while (true)
                {
                    var aNext = aEnumerator.MoveNext();
                    var bNext = bEnumerator.MoveNext();
                    if (aNext != bNext)
                        return false;
                    if (!aNext) break;
                    if (!ObjectsAreEqual(aEnumerator.Current, bEnumerator.Current))
                        return false;
                }
            }
            else
            {
                foreach (var f in GetFieldsRecursive(aType))
                {
                    if (f.GetCustomAttributes(typeof(JsonIgnoreAttribute), false).Any())
                        continue;
                    if (!MemberIsPersistent(f))
                        continue;
                    object aValue = f.GetValue(a);
                    object bValue = f.GetValue(b);
                    if (!ObjectsAreEqual(aValue, bValue))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Round-trip test for one clip type. TypeNameHandling.Auto writes type names where a
        /// value's runtime type differs from the declared field type, so polymorphic fields such as
        /// a Clip-typed field come back as the same subclass.
        /// </summary>
        static void CheckType(Type type)
        {
            Debug.Indent();
            var clip = (Clip)CreateObjectForType(type);
            
            var s = JsonConvert.SerializeObject(clip, Formatting.Indented, new JsonSerializerSettings{TypeNameHandling=TypeNameHandling.Auto});
            var clip2 = (Clip)JsonConvert.DeserializeObject(s, clip.GetType(), new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });
            
            // Persistent serialized fields must survive the round trip. All other fields are
            // copied across so the property comparison below sees the same state on both objects.
            foreach (var f in GetFieldsRecursive(type).ToArray())
            {
                var value1 = f.GetValue(clip);
                // Fields that JSON skips are copied over like the non-persistent ones.
                if (MemberIsPersistent(f) && !f.GetCustomAttributes(typeof(JsonIgnoreAttribute), false).Any())
                {
                    var value2 = f.GetValue(clip2);
                    if(!ObjectsAreEqual(value1,value2))
                        throw new Exception("error persisting field " + type.FullName + "." + f.Name);
                }
                else
                {
                    f.SetValue(clip2, value1);
                }
            }
            
            foreach (var prop in GetPropertiesRecursive(type).Where(MemberIsPersistent).ToArray())
            {
                // Write-only properties cannot be read and are skipped.
                if (prop.GetMethod == null) continue;
                
                var value1 = prop.GetValue(clip);
                var value2 = prop.GetValue(clip2);
                if (!ObjectsAreEqual(value1, value2))
                    throw new Exception("error persisting prop " + type.FullName + "." + prop.Name);
            }
            Debug.Unindent();
        }

        /// <summary>
        /// Returns a value of the type that is not equal to defaultVal. Enums use the first
        /// declared value differing from the default. bool is negated, so the result depends on
        /// defaultVal. Other types come from the table or are built by CreateObjectForType and
        /// cached. Throws if no differing value can be found.
        /// </summary>
        static object GetNonDefaultValue(Type type, object defaultVal)
        {
            if (Depth > 300) Debugger.Break();
            Depth++; try
            {
                {
                    if (type.IsEnum)
                    {
                        var values = Enum.GetValues(type);
                        for (int i = 0; i < values.Length; i++)
                        {
                            var val = values.GetValue(i);
                            if (!Equals(val, defaultVal)) return val;
                        }
                        throw new Exception("cannot find non default val for " + type);
                    }

                    object result;
                    if (type == typeof(bool))
                    {
                        result = !(bool) defaultVal;
                    }
                    else if (!NonDefaultValues.TryGetValue(type, out result))
                    {
                        result = CreateObjectForType(type);
                        NonDefaultValues[type] = result;
                    }
                    if (Equals(result, defaultVal))
                        throw new Exception("nonDefaultVal not different from defaultval for " + type);
                    return result;
                }
            }
            finally
            {
                Depth--;
            }
        }


        /// <summary>
        /// Builds nested containers, trims and a rate adapter, then asserts that positions computed
        /// through the Parent chain agree.
        /// </summary>
        static void RunTests()
        {
            var clip1 = new DummyClip(2, 10);
            var clip2 = new DummyClip(4, 15);
            var clip3 = new DummyClip(6, 23);
            var container = new ContainerClip();
            container.Append(clip1, 0);
            var overlap12 = 2.0;
            container.Append(clip2, overlap12);
            var overlap23 = 3.0;
            container.Append(clip3, overlap23);
            // Appended clips overlap their predecessor, so lengths 10, 15 and 23 with overlaps 2
            // and 3 are expected to give a container length of 43, if DummyClip's length is its
            // second argument.
            var length = clip1.Length + clip2.Length + clip3.Length - overlap12 - overlap23;
            Debug.Assert(container.Length == length, "container.Length == length");

            
            var trimstart = 10.0;
            var trimlength = 12.0;
            var trimend = 6.0;
            var trimpost = container.Length - trimlength - trimend;
            var trim = new TrimClip(container, trimstart, trimlength, trimpost);

            var outerContainer = new ContainerClip(trim);
            outerContainer.StartInParent = 20;
            

            var abspos3 = clip3.AbsoluteStart;
            var abspos2 = clip2.AbsoluteStart;
            var abspos1 = clip1.AbsoluteStart;
            
            // clips wired to their predecessors, so the position should result from the overlaps:
            Debug.Assert(abspos3 == (abspos2 + clip2.Length - overlap23), "abspos3 == abspos2 + clip2.Length - overlap23");
            Debug.Assert(abspos2 == (abspos1 + clip1.Length - overlap12), "abspos2 == abspos1 + clip1.Length - overlap12");
            
            var absstop3 = clip3.AbsoluteStop;
            var absContainerStop = container.AbsoluteStop;

            // again since they are wired, clips in a container end with the container:
            Debug.Assert(absstop3 == absContainerStop, "absstop3 == absContainerStop");

            var outerContainerStop = outerContainer.AbsoluteStop;
            Debug.Assert(absContainerStop - trimend == trim.AbsoluteStop, "absContainerStop - trimend == trim.AbsoluteStop");
            Debug.Assert(absContainerStop - trimend == outerContainerStop, "absContainerStop - trimend == absOuterContainerStop");
            Debug.Assert(container.AbsoluteStart + trimlength == trim.AbsoluteStart, "absContainerStart + trimstart == trim.AbsoluteStart");

            var rateClip = new RateAdapterClip(outerContainer);
            rateClip.AddSection(rateClip.Length, 2);

            var trimrate = new TrimClip(rateClip, 30, 10, 50);
            Debug.Assert(trimrate.AbsoluteStop == (30 + 50), "trimrate.AbsoluteStop == 30 + 50");
            Debug.Assert(rateClip.AbsoluteStart == ( - 10 + 30), "rate.AbsoluteStart == -10 + 30");

            Debug.Assert(rateClip.AbsoluteStop == rateClip.AbsoluteStart + rateClip.Length * 2, "rate.AbsoluteStop == rate.AbsoluteStart + rate.Length * 2");
            Debug.Assert(rateClip.AbsoluteStart + outerContainer.StartInParent * 2 == outerContainer.AbsoluteStart, "rate.AbsoluteStart + outerContainer.StartInParent * 2 == outerContainer.AbsoluteStart");

            Debug.Assert(rateClip.StopInParent == rateClip.AbsoluteToParent(rateClip.AbsoluteStop), "rate.StopInParent == rate.AbsoluteToParent( rate.AbsoluteStop )");

            Debug.Assert(3.5 == clip3.AbsoluteToClip(clip3.ClipToAbsolute(3.5)), "3.5 == clip3.AbsoluteToClip( clip3.ClipToAbsolute( 3.5 ) )");
            Debug.Assert(4.5 == clip2.AbsoluteToParent(clip2.ParentToAbsolute(4.5)), "4.5 == clip2.AbsoluteToParent( clip2.ParentToAbsolute( 4.5 ) )");
        }






        /// <summary>
        /// Every instance, including ones created by deserialization, draws a new Id.
        /// </summary>
        protected Clip()
        {
            InitID();
        }

        public void InitID()
        {
            Id = Interlocked.Increment(ref LastId);
        }

        /// <summary>
        /// Leaf behaviour: tests only this clip and returns it or null.
        /// </summary>
        public virtual Clip Find(Func<Clip,bool> condition )
        {
            if (condition(this)) return this;
            return null;
        }

        public virtual Target Target { get { return _Target; } set { _Target = value; } }
        public virtual AVRational TimeBase { get { return _TimeBase; } set { _TimeBase = value; } }
        public virtual bool DebugMode { get { return _DebugMode; } set { _DebugMode = value; } }
        public virtual double Length { get { return _Length; } set { _Length = value; } }


        public virtual AVSamples RenderSamples(double clock)
        {
            return null;
        }

        public virtual AVImage RenderImage(double clock)
        {
            return null;
        }

        public double StartInParent { get; set; }
        /// <summary>
        /// Length is in clip units and is scaled to parent units before adding. Setting it moves
        /// StartInParent and keeps the length.
        /// </summary>
        public double StopInParent { get { return StartInParent + ClipToParentLength( Length ); } set { StartInParent = value - ClipToParentLength( Length ); } }
        public double AbsoluteStart { get { return ParentToAbsolute( StartInParent ); } set { StartInParent = AbsoluteToParent( value ); } }
        public double AbsoluteStop { get { return ParentToAbsolute( StopInParent ); } }
        /// <summary>
        /// Parent time is the parent's clip time, so converting it to absolute time is delegated to
        /// the parent; a root's parent time is absolute time.
        /// </summary>
        public double ParentToAbsolute(double parentClock)
        {
            return Parent != null ? Parent.ClipToAbsolute(parentClock ) : parentClock;
        }
        public double AbsoluteToParent(double absoluteClock)
        {
            return Parent != null ? Parent.AbsoluteToClip( absoluteClock ) : absoluteClock;
        }
        /// <summary>
        /// Converts one level at a time. Example: a root clip with StartInParent 5 and identity
        /// scaling maps clip time 3 to 8.
        /// </summary>
        public double ClipToAbsolute(double clipClock)
        {
            var relativeToParent = ClipToParent( clipClock );
            return Parent != null ? Parent.ClipToAbsolute(relativeToParent) : relativeToParent;
        }
        /// <summary>
        /// Inverse of ClipToAbsolute: strips the ancestors first, then this clip's own offset. For
        /// the root above, 8 maps back to 8 - 5 = 3.
        /// </summary>
        public double AbsoluteToClip(double absoluteClock)
        {
            return ParentToClip( Parent != null ? Parent.AbsoluteToClip(absoluteClock) : absoluteClock );
        }


        /// <summary>
        /// Literal braces are escaped as double braces; the tag part is appended only when Tag is
        /// set.
        /// </summary>
        public override string ToString()
        {
            var eff = AbsoluteEffectiveRegion;
            return string.Format("{0}#{1} [{2}-{3}] {{{4}-{5}}} {6} eff:{7}-{8} {9}{10}",
                                GetType().Name,
                                Id,
                                PosString(AbsoluteStart),
                                PosString(AbsoluteStop),
                                PosString(StartInParent),
                                PosString(StopInParent),
                                PosString(Length),
                                PosString(eff.Start),
                                PosString(eff.Stop),
                                _TimeBase,
                                Tag != null ? " ->" + Tag : null);
        }


        /// <summary>
        /// N0 adds group separators and 0.00 rounds to two decimals, both using the current
        /// culture.
        /// </summary>
        public static string PosString(long pos) { return pos.ToString("N0"); }
        public static string PosString(double pos) { return pos.ToString("0.00"); }

        public virtual void Dump()
        {
            Trace.WriteLine(this);
        }

        public virtual void Dump(Action<Clip> dumpAction)
        {
            dumpAction(this);
        }

        /// <summary>
        /// Leaf clips accept no children; both calls always throw here.
        /// </summary>
        public virtual void Add(Clip child) { throw new Exception("cannot add " + child + " to " + this); }
        public virtual void Remove(Clip child) { throw new Exception("cannot remove " + child + " from " + this); }


        /// <summary>
        /// Shallow copy: reference fields such as Parent and Tag are shared with the original, and
        /// only Id is renewed.
        /// </summary>
        public virtual Clip Clone()
        {
            var result = (Clip) MemberwiseClone();
            result.InitID();
            return result;
        }

        public virtual void WireChildren()
        {
        }


        /// <summary>
        /// A leaf visits only itself.
        /// </summary>
        public virtual void ForEach(Action<Clip> action)
        {
            action(this);
        }

        public virtual void Filter(Func<Clip,bool> filter)
        {
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~Clip()
        {
            Debug.WriteLine("finalizer dispose on clip " + this + " [" + _Disposed + "]");
            Dispose();
        }

        /// <summary>
        /// Idempotent: Deactivate runs at most once per instance.
        /// </summary>
        public virtual void Dispose()
        {
            if (_Disposed) return;
            Deactivate();
            _Disposed = true;
            GC.SuppressFinalize(this);
        }

        public long LengthInUnits { get { return TimeBase.ScaleFromDouble(Length); } }


        /// <summary>
        /// Half-open interval: with StartInParent 2 and StopInParent 5, clock 2 is active and clock
        /// 5 is not.
        /// </summary>
        internal bool IsActiveAtParentClock(double clock)
        {
            return StartInParent <= clock && StopInParent > clock;
        }

        public virtual void Deactivate()
        {
        }

        internal virtual double ClipToParentLength(double clipLength) { return clipLength; }
        internal virtual double ParentToClipLength(double parentLength) { return parentLength; }

        public virtual double ClipToParent(double clipClock)
        {
            return StartInParent + ClipToParentLength(clipClock);
        }

        /// <summary>
        /// The clip's absolute span cut down by every ancestor's effective region. Example: own
        /// span 10-30 inside a parent effective 0-20 gives 10-20; a disjoint span collapses to an
        /// empty region.
        /// </summary>
        public ClipRegion AbsoluteEffectiveRegion
        {
            get
            {
                var result = new ClipRegion(AbsoluteStart, AbsoluteStop);
                if (Parent == null) return result;
                return result.Intersection(Parent.AbsoluteEffectiveRegion);
            }
        }


        /// <summary>
        /// Subtracts the offset in parent units first, then scales to clip units, mirroring
        /// ClipToParent.
        /// </summary>
        public virtual double ParentToClip(double parentClock)
        {
            return ParentToClipLength(parentClock - StartInParent);
        }

        /// <summary>
        /// Base clips need no preparation, so they report ready and fully prepared.
        /// </summary>
        public virtual bool Ready { get { return true; } }
        public virtual void Prepare()
        {
        }

        public virtual int PreparePercent { get { return 100; } }
    }
}
