/*
 * Stores a JavaScript snippet as a code resource in the app's database, resets the snippet
 * repository and asks it for its script engine, then checks what the script can do through that
 * engine. The script's function reads and changes a C# view model passed to it, returns an object
 * read back through Jint's types, and leaves a ScriptCommand on the view model that later runs in
 * the same engine and updates the script's own state.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Autofac;
using Jint.Native;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Database;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Model.ViewModel;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Script;
using Velvobex.Portable.Views;
using Xunit;

namespace Velvobex.Tests
{
    /// <summary>The server's script as the program runs it: a code resource in the database, loaded by SnippetRepository's engine.</summary>
    [Collection("App")]
    public class ScriptEngineTests
    {
        /// <summary>
        /// ConfigurePage is called as Page.ConfigurePage, so this.Name is Page's Name; the stored
        /// command adds its argument to Page.Saved, which starts as undefined and is treated as 0.
        /// </summary>
        private const string Script = @"
            var Page = {
                Name: 'Orders',
                ConfigurePage: function (vm) {
                    vm.PageTitle = vm.PageTitle + '!';
                    vm.SetDynamicValue('Save', new Velvobex.Portable.Commands.ScriptCommand(function (step) { Page.Saved = (Page.Saved || 0) + step; }));
                    return { Columns: 2, Name: this.Name, Formats: ['QR', 'EAN'] };
                }
            };";

        private static IScriptEngine Engine()
        {
            using (var c = AppFixture.Resolve<IDatabaseFactory>().GetConnection())
            {
                // INSERT OR REPLACE with a fixed ResourceId makes every call overwrite the same
                // row instead of adding scripts.
                c.Execute("INSERT OR REPLACE INTO velvobex_ResourceRaw (ResourceId, Title, Type, Path, Contents) VALUES (?, 'Scripts', 'code', 'Scripts', ?)",
                    Guid.Parse("44444444-0000-0000-0000-0000000000aa"), Script);
            }
            var snippets = AppFixture.Resolve<ISnippetRepository>();
            ((IResettable)snippets).Reset();
            return snippets.GetScriptEngine();
        }

        /// <summary>
        /// Resolves the view model by its registered name from the app's container.
        /// </summary>
        private static BasicDialogViewModel ViewModel() => (BasicDialogViewModel)Bootstrapper.Container.ResolveNamed<IViewModelBase>(nameof(BasicDialogViewModel));

        [Fact]
        public void ScriptFunctionChangesTheViewModelAndReturnsAnObject()
        {
            var engine = Engine();
            Assert.True(engine.HasFunction("Page.ConfigurePage"));
            Assert.False(engine.HasFunction("Page.Missing"));

            var vm = ViewModel();
            vm.PageTitle = "Home";
            var config = (JsObject)engine.CallFunction("Page.ConfigurePage", vm);

            var values = config.ToDictionary(p => p.Key, p => p.Value);
            // The returned object's keys come back in the order the script wrote them.
            Assert.Equal(new[] { "Columns", "Name", "Formats" }, values.Keys);
            Assert.Equal(2, values["Columns"].ToNumber());
            Assert.Equal("Orders", values["Name"].ToString());
            Assert.Equal(new[] { "QR", "EAN" }, ((JsArray)values["Formats"]).GetValues().Select(v => v.ToString()));
            Assert.Equal("Home!", vm.PageTitle);
        }

        [Fact]
        public void ScriptFunctionStoredAsCommandRunsInTheSnippetEngine()
        {
            var engine = Engine();
            var vm = ViewModel();
            engine.CallFunction("Page.ConfigurePage", vm);
            var command = Assert.IsAssignableFrom<ICommand>(vm.GetDynamicValue("Save"));
            Assert.True(command.CanExecute(null));
            command.Execute(2);
            command.Execute(3);
            // The two executions add 2 and then 3 to Page.Saved, giving 5, which Run returns as a
            // double because the script reads it in the same engine.
            Assert.Equal(5d, engine.Run("return Page.Saved"));
        }
    }
}
