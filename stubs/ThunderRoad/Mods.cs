// Stand-in for the game (ThunderRoad): mod scripts, mod loading and the mod options menu.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace ThunderRoad
{
    public class ThunderScript
    {
        public virtual void ScriptLoaded(ModManager.ModData modData) { }
        public virtual void ScriptFixedUpdate() { }
        public virtual void ScriptUpdate() { }
        public virtual void ScriptLateUpdate() { }
    }

    public static class ModManager
    {
        public class ModData
        {
            public string fullPath;
            public List<ModOption> modOptions = new List<ModOption>();

            public bool TryGetModOption(string name, out ModOption option)
            {
                option = modOptions?.FirstOrDefault(o => o.name == name);
                return option != null;
            }
        }

        public static readonly List<ThunderScript> scripts = new List<ThunderScript>();

        static readonly string[] skipped = { "UnityEngine", "ThunderRoad", "NVorbis" };

        /// <summary>
        /// Only the folder's DLLs are read here, whereas the game's mod loading also reads each mod
        /// folder's manifest and JSON catalog data.
        /// </summary>
        public static ModData LoadModFolder(string folder)
        {
            var modData = new ModData { fullPath = folder };
            var assemblies = new List<Assembly>();
            foreach (string file in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                string simple = Path.GetFileNameWithoutExtension(file);
                if (skipped.Contains(simple) || simple.StartsWith("System.") || simple.StartsWith("Microsoft.")) continue;
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == simple)
                    ?? Assembly.LoadFrom(file);
                assemblies.Add(assembly);
            }

            var loaded = new List<ThunderScript>();
            foreach (Assembly assembly in assemblies)
            {
                // The game holds one copy of a mod: scripts from an earlier load of the same assembly stop running.
                scripts.RemoveAll(s => s.GetType().Assembly == assembly);
                foreach (Type type in TypesOf(assembly))
                {
                    if (type.IsAbstract || !typeof(ThunderScript).IsAssignableFrom(type)) continue;
                    var script = (ThunderScript)Activator.CreateInstance(type);
                    scripts.Add(script);
                    loaded.Add(script);
                }
            }
            foreach (ThunderScript script in loaded) script.ScriptLoaded(modData);

            var options = new List<ModOption>();
            foreach (Assembly assembly in assemblies)
                foreach (Type type in TypesOf(assembly))
                    options.AddRange(OptionsOf(type));
            modData.modOptions.AddRange(options.OrderBy(o => o.categoryOrder).ThenBy(o => o.order));
            return modData;
        }

        static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        const BindingFlags StaticMembers = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static IEnumerable<ModOption> OptionsOf(Type type)
        {
            var members = type.GetFields(StaticMembers).Cast<MemberInfo>().Concat(type.GetMethods(StaticMembers));
            foreach (MemberInfo member in members)
            {
                var attribute = member.GetCustomAttribute<ModOptionAttribute>();
                if (attribute == null) continue;
                var option = new ModOption
                {
                    name = attribute.name,
                    tooltip = attribute.tooltip,
                    category = attribute.category,
                    categoryOrder = attribute.categoryOrder,
                    order = attribute.order,
                    defaultValueIndex = attribute.defaultValueIndex,
                    targetField = member as FieldInfo,
                    targetMethod = member as MethodInfo,
                };
                option.parameterValues = ValuesOf(type, member, attribute, option.ValueType);
                int count = option.parameterValues.Length;
                option.currentValueIndex = count == 0 ? -1 : Math.Max(0, Math.Min(attribute.defaultValueIndex, count - 1));
                yield return option;
            }
        }

        static ModOptionParameter[] ValuesOf(Type type, MemberInfo member, ModOptionAttribute attribute, Type valueType)
        {
            if (!string.IsNullOrEmpty(attribute.valueSourceName))
            {
                MethodInfo source = type.GetMethod(attribute.valueSourceName, StaticMembers, null, Type.EmptyTypes, null);
                if (source == null) throw new MissingMethodException(type.FullName, attribute.valueSourceName);
                try { return ((IEnumerable<ModOptionParameter>)source.Invoke(null, null))?.ToArray() ?? new ModOptionParameter[0]; }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            }
            var ints = member.GetCustomAttribute<ModOptionIntValuesAttribute>();
            if (ints != null)
            {
                var list = new List<ModOptionParameter>();
                int count = ints.step > 0 ? (ints.endValue - ints.startValue) / ints.step + 1 : 1;
                for (int i = 0; i < count; i++)
                {
                    int v = ints.startValue + i * ints.step;
                    list.Add(new ModOptionInt(v.ToString(CultureInfo.InvariantCulture), v));
                }
                return list.ToArray();
            }
            var floats = member.GetCustomAttribute<ModOptionFloatValuesAttribute>();
            if (floats != null)
            {
                int count = floats.step > 0f ? (int)Math.Floor((floats.endValue - floats.startValue) / floats.step + 1e-4) + 1 : 1;
                var list = new List<ModOptionParameter>();
                for (int i = 0; i < count; i++)
                {
                    float v = (float)Math.Round(floats.startValue + i * (double)floats.step, 5);
                    list.Add(new ModOptionFloat(v.ToString(CultureInfo.InvariantCulture), v));
                }
                return list.ToArray();
            }
            if (valueType == typeof(bool))
                return new ModOptionParameter[] { new ModOptionBool("Disabled", false), new ModOptionBool("Enabled", true) };
            return new ModOptionParameter[0];
        }
    }

    public class ModOption
    {
        public string name;
        public string tooltip;
        public string category;
        public int categoryOrder;
        public int order;
        public int defaultValueIndex;
        public ModOptionParameter[] parameterValues = new ModOptionParameter[0];
        public int currentValueIndex;
        public event Action<object> ValueChanged;

        internal FieldInfo targetField;
        internal MethodInfo targetMethod;

        internal Type ValueType
        {
            get
            {
                if (targetField != null) return targetField.FieldType;
                ParameterInfo[] parameters = targetMethod?.GetParameters();
                return parameters != null && parameters.Length > 0 ? parameters[0].ParameterType : null;
            }
        }

        public void Apply(int index)
        {
            currentValueIndex = index;
            object value = parameterValues[index]?.value;
            Type type = ValueType;
            object converted = type == null ? null : Convert(value, type);
            if (targetField != null) targetField.SetValue(null, converted);
            else if (targetMethod != null)
            {
                try { targetMethod.Invoke(null, type == null ? null : new[] { converted }); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
            ValueChanged?.Invoke(value);
        }

        /// <summary>
        /// Empty in this stub, so nothing is redrawn, unlike the game, where this refreshes the
        /// option shown in the mod options menu.
        /// </summary>
        public void RefreshUI() { }

        static object Convert(object value, Type type)
        {
            if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            if (type.IsEnum) return Enum.ToObject(type, value);
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public class ModOptionParameter
    {
        public string name;
        public object value;

        public ModOptionParameter(string name, object value)
        {
            this.name = name;
            this.value = value;
        }
    }

    public class ModOptionString : ModOptionParameter
    {
        public string nameLocalizationId;

        public ModOptionString(string name, string nameLocalizationId, string value) : base(name, value)
        {
            this.nameLocalizationId = nameLocalizationId;
        }
    }

    public class ModOptionInt : ModOptionParameter
    {
        public ModOptionInt(string name, int value) : base(name, value) { }
    }

    public class ModOptionFloat : ModOptionParameter
    {
        public ModOptionFloat(string name, float value) : base(name, value) { }
    }

    public class ModOptionBool : ModOptionParameter
    {
        public ModOptionBool(string name, bool value) : base(name, value) { }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property)]
    public class ModOptionAttribute : Attribute
    {
        public string name;
        public string tooltip;
        public string category;
        public int categoryOrder;
        public int order;
        public int defaultValueIndex;
        public string valueSourceName;

        public ModOptionAttribute(string name, string tooltip = null)
        {
            this.name = name;
            this.tooltip = tooltip;
        }
    }

    /// <summary>
    /// None of the loading code here reads this attribute or the dont-save, apply-on-press and
    /// text-display ones below, so no option gets a slider, text display or press-to-apply
    /// behaviour, and no value is saved, unlike the game's options menu.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property)]
    public class ModOptionSliderAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property)]
    public class ModOptionIntValuesAttribute : Attribute
    {
        public int startValue;
        public int endValue;
        public int step;

        public ModOptionIntValuesAttribute(int startValue, int endValue, int step)
        {
            this.startValue = startValue;
            this.endValue = endValue;
            this.step = step;
        }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property)]
    public class ModOptionFloatValuesAttribute : Attribute
    {
        public float startValue;
        public float endValue;
        public float step;

        public ModOptionFloatValuesAttribute(float startValue, float endValue, float step)
        {
            this.startValue = startValue;
            this.endValue = endValue;
            this.step = step;
        }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property)]
    public class ModOptionDontSaveAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property)]
    public class ModOptionApplyOnPressAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property)]
    public class ModOptionTextDisplayAttribute : Attribute { }
}
