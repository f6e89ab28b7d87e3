using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jint;
using Jint.Native;
using Velvobex.Portable.Collections;
using Velvobex.Portable.Script;
using Xunit;

namespace Velvobex.Tests
{
    public class ScriptEngineTests
    {
        private class PageViewModel : IDynamicProperty
        {
            private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

            public string Title { get; set; }

            public object this[string name]
            {
                get { return _values.TryGetValue(name, out var value) ? value : null; }
                set { _values[name] = value; }
            }

            public void SetDynamicValue(string name, object value) => this[name] = value;

            public object GetDynamicValue(string name) => this[name];
        }

        [Fact]
        public void ScriptFunctionChangesViewModelAndReturnsObject()
        {
            IScriptEngine engine = new JintEngine();
            Assert.Equal(1d, engine.Run(@"
                var Page = {
                    Name: 'Orders',
                    ConfigurePage: function (vm) {
                        vm.Title = vm.Title + '!';
                        vm.onSave = function () { return 'saved ' + vm.Title; };
                        return { Columns: 2, Name: this.Name, Formats: ['QR', 'EAN'] };
                    }
                };
                return 1;".ToCharArray()));
            Assert.True(engine.HasFunction("Page.ConfigurePage"));
            Assert.False(engine.HasFunction("Page.Missing"));

            var vm = new PageViewModel { Title = "Home" };
            var config = engine.CallFunction("Page.ConfigurePage", vm) as JsObject;

            var values = config.ToDictionary(p => p.Key, p => p.Value);
            Assert.Equal(2, values["Columns"].ToNumber());
            Assert.Equal("Orders", values["Name"].ToString());
            Assert.Equal(new[] { "QR", "EAN" }, ((JsArray) values["Formats"]).GetValues().Select(v => v.ToString()));
            Assert.Equal("Home!", vm.Title);
            Assert.Equal("saved Home!", engine.CallFunction((JsFunction) vm.GetDynamicValue("onSave")));
            Assert.IsType<JsUndefined>(engine.Run("return undefined"));
        }

        [Fact]
        public async Task StoredScriptFunctionRunsLaterFromManyThreads()
        {
            IScriptEngine engine = new JintEngine();
            var settings = new SettingItemCollection();
            engine.SetParameter("settings", settings);
            engine.Run("var count = 0; function total() { return count; } settings.Add('Sync', function (step) { count += step; });");

            var item = Assert.Single(settings);
            await Task.WhenAll(Enumerable.Range(0, 50).Select(_ => engine.CallFunctionAsync(item.Function, 2)));

            Assert.Equal("Sync", item.Name);
            Assert.Equal(100d, await engine.CallFunctionAsync("total"));
        }
    }
}
