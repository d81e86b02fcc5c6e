/*
 * Checks the Lua value converters and multi-variable calculators, which run a LuaValueConverter's
 * code and pass the result to their binding targets. Seen records every value a component emits.
 * Wire builds a component with the code and Seen as its only target, optionally sets its varNames,
 * and then feeds it. Convert pushes one input through the matching IBindingTarget<T>.UpdateValue
 * by reflection and expects exactly one output. The calculator tests feed named variables through
 * BindingTargetLuaCalculator, and the last test binds real DBase data through both kinds into Text
 * targets.
 */
using System;
using System.Collections.Generic;
using Bloom.QuavoTra.Unity;
using Bloom.QuavoTra.Unity.DataBinding;
using Bloom.QuavoTra.Unity.DataBinding.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests.Lua
{
    public class UnityBindingTests : UnityLuaTest
    {
        /// <summary>A binding target that keeps what it is given.</summary>
        class Seen : IBindingTargetData
        {
            public readonly List<object> Values = new List<object>();
            public GameObject GameObject { get; set; }
            public IBindingTarget<T> GetTarget<T>() => null;
            /// <summary>
            /// Values keep the boxed outputs in arrival order, which the sequence assertions rely
            /// on.
            /// </summary>
            public void UpdateValue<T>(T value) => Values.Add(value);
            public void Initialize() { }
            public void OnDestroy() { }
        }

        static Seen Wire<T>(string code, Action<T> feed, params string[] vars) where T : Component
        {
            var seen = new Seen();
            T c = null;
            Scene(() =>
            {
                // Fields are set by name. Targets holds only seen, so every output lands in its
                // Values.
                c = Add<T>(Go(typeof(T).Name), "luaScript", new LuaValueConverter { code = code }, "Targets", new IBindingTargetData[] { seen });
                // varNames is set only when names are passed, as Calculate and the string
                // calculator test do.
                if (vars.Length > 0) Set(c, "varNames", new List<string>(vars));
            });
            feed(c);
            return seen;
        }

        static object Convert<T>(object input, string code) where T : Component
        {
            // The interface is closed over the input's runtime type, so a boxed true calls
            // IBindingTarget<bool>.UpdateValue. The component must implement the interface for
            // that exact type, or Invoke throws.
            var seen = Wire<T>(code, c => typeof(IBindingTarget<>).MakeGenericType(input.GetType()).GetMethod("UpdateValue").Invoke(c, new[] { input }));
            // Assert.Single fails if the component emitted no value or more than one.
            return Assert.Single(seen.Values);
        }

        [Fact]
        public void ConvertersTurnEachSourceTypeIntoTheirTargetType()
        {
            var red = new Color(1, 0, 0, 1);
            const string Red = "CS.UnityEngine.Color(1, 0, 0, 1)";
            // Each script sees its input as value. For example, Int2Float with input 3 returns 3 /
            // 2, which Lua's float division makes 1.5.
            Assert.Equal(red, Convert<LuaBindingBool2Color>(true, $"return value and {Red} or nil"));
            Assert.Equal(0.5f, Convert<LuaBindingBool2Float>(true, "return value and 0.5 or 0"));
            Assert.Equal(2, Convert<LuaBindingBool2Int>(true, "return value and 2 or 0"));
            Assert.Equal("on", Convert<LuaBindingBool2String>(true, "return value and 'on' or 'off'"));
            Assert.Equal(false, Convert<LuaBindingInt2Bool>(0, "return value ~= 0"));
            Assert.Equal(red, Convert<LuaBindingInt2Color>(1, $"return value == 1 and {Red} or nil"));
            Assert.Equal(1.5f, Convert<LuaBindingInt2Float>(3, "return value / 2"));
            Assert.Equal("#3", Convert<LuaBindingInt2String>(3, "return '#' .. value"));
            Assert.Equal(true, Convert<LuaBindingFloat2Bool>(0.5f, "return value > 0.25"));
            // math.floor turns 2.7 into 2.
            Assert.Equal(2, Convert<LuaBindingFloat2Int>(2.7f, "return math.floor(value)"));
            // 0.25 times 100 formatted with %.0f gives 25, and %% adds a literal percent sign.
            Assert.Equal("25%", Convert<LuaBindingFloat2String>(0.25f, "return string.format('%.0f%%', value * 100)"));
            Assert.Equal(new Vector2(1.5f, 3f), Convert<LuaBindingFloat2Vector2>(1.5f, "return CS.UnityEngine.Vector2(value, value * 2)"));
            Assert.Equal(true, Convert<LuaBindingString2Bool>("yes", "return value == 'yes'"));
            Assert.Equal(red, Convert<LuaBindingString2Color>("red", $"return {Red}"));
            Assert.Equal(0.75f, Convert<LuaBindingString2Float>("0.75", "return tonumber(value)"));
            Assert.Equal(43, Convert<LuaBindingString2Int>("42", "return tonumber(value) + 1"));
            Assert.Equal(true, Convert<LuaBindingBoolRelay>(true, "return value"));
            Assert.Equal(7, Convert<LuaBindingIntRelay>(7, "return value"));
            Assert.Equal(0.5f, Convert<LuaBindingFloatRelay>(0.5f, "return value"));
            Assert.Equal("s", Convert<LuaBindingStringRelay>("s", "return value"));
            // last_value holds the previous input: nil on the first call and 1 on the second.
            var seen = Wire<LuaBindingInt2String>("return value .. ' was ' .. tostring(last_value)", c => { c.UpdateValue(1); c.UpdateValue(2); });
            Assert.Equal(new object[] { "1 was nil", "2 was 1" }, seen.Values);
            Assert.Empty(exceptions);
        }

        static object Calculate<T>(string code) where T : Component
        {
            var seen = Wire<T>(code, c =>
            {
                // a receives int 1 and b receives float 2, so a / b is 0.5, a + b is 3 and a < b
                // is true.
                new BindingTargetLuaCalculator { VarName = "a", Component = c }.UpdateValue(1);
                new BindingTargetLuaCalculator { VarName = "b", Component = c }.UpdateValue(2f);
            }, "a", "b");
            // One output is expected, produced once both vars have values.
            return Assert.Single(seen.Values);
        }

        [Fact]
        public void CalculatorsWaitForEveryVarAndSeeTheLastValues()
        {
            Assert.Equal(true, Calculate<LuaBindingMulti2Bool>("return a < b"));
            Assert.Equal(new Color(1, 2, 0, 1), Calculate<LuaBindingMulti2Color>("return CS.UnityEngine.Color(a, b, 0, 1)"));
            Assert.Equal(0.5f, Calculate<LuaBindingMulti2Float>("return a / b"));
            Assert.Equal(3, Calculate<LuaBindingMulti2Int>("return a + b"));
            Assert.Equal(new Vector2(1, 2), Calculate<LuaBindingMulti2Vector2>("return CS.UnityEngine.Vector2(a, b)"));
            Assert.Equal(new Vector3(1, 2, 3), Calculate<LuaBindingMulti2Vector3>("return CS.UnityEngine.Vector3(a, b, 3)"));

            LuaBindingMulti2String calc = null;
            // Setting a alone emits nothing. Setting b gives 1+2 with last_a nil, and then a=3
            // gives 3+2 was 1. The deactivate and reactivate clears the stored values, so a=5
            // alone emits nothing and b=6 gives 5+6 was nil.
            var seen = Wire<LuaBindingMulti2String>("return a .. '+' .. b .. ' was ' .. tostring(last_a)", c => calc = c, "a", "b");
            void Var(string name, int value) => new BindingTargetLuaCalculator { VarName = name, Component = calc }.UpdateValue(value);
            Var("a", 1);
            Assert.Empty(seen.Values);
            Var("b", 2);
            Var("a", 3);
            calc.gameObject.SetActive(false);
            calc.gameObject.SetActive(true);
            Var("a", 5);
            Var("b", 6);
            Assert.Equal(new object[] { "1+2 was nil", "3+2 was 1", "5+6 was nil" }, seen.Values);
            Assert.Empty(exceptions);
        }

        [Fact]
        public void BoundDataShowsThroughLuaConvertersAndCalculators()
        {
            // The data exists before the scene is built. The later Put of 120 must reach both
            // texts through their bindings.
            Put("player.name", "Alice");
            Put("player.gold", 100);
            Text gold = null, line = null;
            Scene(() =>
            {
                gold = Go("Gold", null, typeof(Text)).GetComponent<Text>();
                line = Go("Line", null, typeof(Text)).GetComponent<Text>();
                var convert = Add<LuaBindingInt2String>(gold.gameObject, "luaScript", new LuaValueConverter { code = "return value .. ' coins'" },
                    "Targets", Targets(Target<TextStringTarget>(gold.gameObject)));
                Bind<IntValueBinding>(gold.gameObject, "player.gold", convert);
                var calc = Add<LuaBindingMulti2String>(line.gameObject, "luaScript", new LuaValueConverter { code = "return name .. ' has ' .. gold" },
                    "varNames", new List<string> { "name", "gold" }, "Targets", Targets(Target<TextStringTarget>(line.gameObject)));
                // Two calculator targets, one for name and one for gold, feed the same calc. The
                // calc writes the line from both values.
                Bind<StringValueBinding>(line.gameObject, "player.name", new BindingTargetLuaCalculator { VarName = "name", Component = calc });
                Bind<IntValueBinding>(line.gameObject, "player.gold", new BindingTargetLuaCalculator { VarName = "gold", Component = calc });
            });
            // One change of gold updates the converter text and the calculator line together.
            Put("player.gold", 120);
            Assert.Equal("120 coins", gold.text);
            Assert.Equal("Alice has 120", line.text);
            Assert.Empty(exceptions);
        }
    }
}
