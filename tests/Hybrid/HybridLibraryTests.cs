/*
 * Tests for the hybrid bridge library: language lookup, collections that track their items in a
 * shared instance pool, and the dispatch of page calls to C# methods. GlobalPool is static and
 * shared, so the pool tests take its count at the start and assert offsets from it. The bridge
 * test uses a controller that records generated scripts instead of running them, so each reply can
 * be checked as a string.
 */
using System.Collections.Generic;
using BelnoTra.Hybrid.Bridge;
using BelnoTra.Hybrid.Bridge.Exceptions;
using BelnoTra.Hybrid.Bridge.InstancePool;
using BelnoTra.Hybrid.Enums;
using Newtonsoft.Json;
using Xunit;

namespace CalnoMex.Tests.Hybrid
{
    public class HybridLibraryTests
    {
        [Fact]
        public void GetLanguageTakesTheFirstMatchInOrderElseTheDefault()
        {
            // The first language in order whose code has five characters is Norwegian, so the null
            // default is never used.
            Assert.Same(AppLanguage.NORWEGIAN, AppLanguage.GetLanguage(l => l.Code.Length == 5, null));
            Assert.Same(AppLanguage.SWEDISH, AppLanguage.GetLanguage(l => l.AbbreviationCode == "sv", AppLanguage.ENGLISH));
            // No language matches, so the given default comes back.
            Assert.Same(AppLanguage.ENGLISH, AppLanguage.GetLanguage(l => l.Code == "fr-fr", AppLanguage.ENGLISH));
        }

        [Fact]
        public void InstanceListKeepsThePoolCount()
        {
            var start = GlobalPool.Count;
            // Each of the six items adds one to the pool count.
            var list = new InstanceList(new object[] { "a", "b", "c", "d", "e", "f" });
            Assert.Equal(start + 6, GlobalPool.Count);
            Assert.True(list.Remove("a"));
            Assert.False(list.Remove("zz"));
            list.RemoveAll(o => (string)o == "b");
            // "a" and "b" are already gone, so this range removes "c" and "d" and leaves 6 − 4 = 2
            // pooled items.
            list.RemoveRange(0, 2);
            Assert.Equal(start + 2, GlobalPool.Count);
            Assert.Equal(new object[] { "e", "f" }, list.ToArray());
            list.Clear();
            Assert.Equal(start, GlobalPool.Count);
        }

        [Fact]
        public void InstanceDictionaryCountsAKeyOnceAndRefusesItTwice()
        {
            var start = GlobalPool.Count;
            var dictionary = new InstanceDictionary<int>(new Dictionary<object, int> { { "a", 1 } });
            dictionary.Add("b", 2);
            // The rejected duplicate key adds nothing to the pool, so the count is still start +
            // 2.
            Assert.ThrowsAny<System.ArgumentException>(() => dictionary.Add("b", 3));
            Assert.Equal(start + 2, GlobalPool.Count);
            Assert.True(dictionary.Remove("a"));
            // A second Remove of the same key returns false and does not lower the count again.
            Assert.False(dictionary.Remove("a"));
            Assert.Equal(start + 1, GlobalPool.Count);
            dictionary.Clear();
            Assert.Equal(start, GlobalPool.Count);
        }

        public class Calculator
        {
            public string Prefix = "n";

            /// <summary>
            /// For example, prefix "p", name "bolts" and count 21 give "p:bolts:42:items".
            /// </summary>
            public string Describe(string name, int count, string unit = "items") => $"{Prefix}:{name}:{count * 2}:{unit}";
        }

        private class RecordingController : BridgeController
        {
            public readonly List<string> Scripts = new List<string>();
            public override void ExecuteJavascript(string jsCode) => Scripts.Add(jsCode);
            public override string GenerateJavascriptBridgeCall(string jsMessage) => $"post({jsMessage});";
        }

        /// <summary>
        /// The arguments text is spliced in as raw JSON, so callers pass a JSON array. Every call
        /// carries CallId "7".
        /// </summary>
        private static JavascriptCall Call(string className, string method, string arguments)
        {
            return JsonConvert.DeserializeObject<JavascriptCall>(
                $"{{\"ClassName\":\"{className}\",\"MethodName\":\"{method}\",\"Arguments\":{arguments},\"CallId\":\"7\"}}");
        }

        [Fact]
        public void ClassBridgeBindsArgumentsByPositionAndRepliesToThePage()
        {
            var controller = new RecordingController();
            controller.Add(new ClassBridge<Calculator>().AddInstance(new Calculator { Prefix = "p" }));

            // With only two arguments, unit falls back to its default "items".
            controller.HandleJavascriptCall(Call("Calculator", "Describe", "[\"bolts\", 21]"));
            // The date-like string binds to the string parameter as it is, with no reformatting.
            controller.HandleJavascriptCall(Call("Calculator", "Describe", "[\"nuts\", 1, \"2024-05-01T10:00:00\"]"));
            // An unknown method still gets a reply, with a null result. The test checks only that
            // the reply starts with that null.
            controller.HandleJavascriptCall(Call("Calculator", "Missing", "[]"));

            Assert.Equal("BelnoTraBridge.reply(\"7\", \"p:bolts:42:items\", null);", controller.Scripts[0]);
            Assert.Equal("BelnoTraBridge.reply(\"7\", \"p:nuts:2:2024-05-01T10:00:00\", null);", controller.Scripts[1]);
            Assert.StartsWith("BelnoTraBridge.reply(\"7\", null, ", controller.Scripts[2]);
            // A second bridge for the same class is refused.
            Assert.Throws<RedundantHandlerException>(() => controller.Add(new ClassBridge<Calculator>()));
            // Using an interface as the generic type argument is refused.
            Assert.Throws<InvalidGenericTypeException>(() => new ClassBridge<IBridgeHandler>());
        }
    }
}
