using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Castle.MonoRail.Framework;
using Castle.MonoRail.Framework.Views.NVelocity;
using Xunit;

namespace Enterprise.Tests.MonoRail
{
    [ViewComponentDetails("TestBox", Sections = "header,row,footer")]
    public class TestBoxComponent : ViewComponent
    {
        [ViewComponentParam("title", Required = true)]
        public string Title { get; set; }

        [ViewComponentParam("count")]
        public int Count { get; set; }

        public override void Render()
        {
            PropertyBag["boxTitle"] = Title.ToUpperInvariant();
            if (HasSection("header")) RenderSection("header");
            for (var i = 1; i <= Count; i++)
            {
                PropertyBag["n"] = i;
                RenderSection("row");
            }
            RenderSection("footer");
            if (!SupportsSection("header")) throw new Exception("header is declared");
        }
    }

    public class TestNoteComponent : ViewComponent
    {
        [ViewComponentParam("text")]
        public string Text { get; set; }

        public override void Render()
        {
            PropertyBag["text"] = Text;
            base.Render();
        }
    }

    public class TestRepeatComponent : ViewComponent
    {
        public override void Render()
        {
            RenderBody();
            RenderBody();
        }
    }

    public class ViewEngineTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "mrviews" + Guid.NewGuid().ToString("N"));
        private readonly VelocityEngine _engine;

        public ViewEngineTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "Shared"));
            Directory.CreateDirectory(Path.Combine(_root, "components", "TestNote"));
            File.WriteAllText(Path.Combine(_root, "Shared", "part.vm"), "[part $name]");
            File.WriteAllText(Path.Combine(_root, "components", "TestNote", "default.vm"), "<note>$text</note>");
            _engine = new VelocityEngine(_root);
        }

        public void Dispose() { Directory.Delete(_root, true); }

        private string Render(string template, IDictionary vars = null)
        {
            var context = new Hashtable(StringComparer.InvariantCultureIgnoreCase)
            {
                { "name", "Ola" }, { "nothing", null }, { "three", 3 }, { "yes", true },
                { "list", new[] { "a", "b", "c" } }, { "map", new Dictionary<string, string> { { "k", "v" } } }, { "when", new DateTime(2024, 5, 17) }
            };
            if (vars != null) foreach (DictionaryEntry e in vars) context[e.Key] = e.Value;
            return _engine.RenderString(template, context);
        }

        [Theory]
        [InlineData("Hi $name! ${name}x", "Hi Ola! Olax")]
        [InlineData("[$nothing][$!nothing][$!{nothing}][$missing.Foo]", "[$nothing][][][$missing.Foo]")]
        [InlineData("$name.Length $NAME.ToUpper() $name.Substring(1, 2) $when.ToString('yyyy')", "3 OLA la 2024")]
        [InlineData("$map.k $map.get('k') $list.Length", "v v 3")]
        [InlineData("$('#id') costs $5 and mail me@x.no #ffffff \\$name", "$('#id') costs $5 and mail me@x.no #ffffff $name")]
        [InlineData("#if($three > 2 && $yes)big#elseif($three == 2)two#{else}small#end", "big")]
        [InlineData("#if($nothing)x#elseif(!$yes || $three != 3)y#else z#end", " z")]
        [InlineData("#if($name == 'Ola' and $three >= 3 and not $nothing)ok#end", "ok")]
        [InlineData("#foreach($x in $list)$velocityCount:$x#if($velocityHasNext),#end#end", "1:a,2:b,3:c")]
        [InlineData("#foreach($i in [1..3])$i#end#foreach($x in $nothing)never#end", "123")]
        [InlineData("#set($total = $three * 2 + 1)#set($who = \"dear $name\")$total $who", "7 dear Ola")]
        [InlineData("a ## comment\nb #* block\ncomment *#c", "a b c")]
        [InlineData("<ul>\n  #foreach($x in $list)\n  <li>$x</li>\n  #end\n</ul>", "<ul>\n  <li>a</li>\n  <li>b</li>\n  <li>c</li>\n</ul>")]
        [InlineData("#parse(\"Shared/part.vm\")#parse('/shared/PART')", "[part Ola][part Ola]")]
        public void RendersTheConstructsTheViewsUse(string template, string expected)
        {
            Assert.Equal(expected, Render(template));
        }

        [Fact]
        public void ComponentsTakeParametersAndRenderTheirDefaultView()
        {
            Assert.Equal("<note>Hei Ola</note>", Render("#component(TestNote with \"text=Hei $name\")"));
            Assert.Equal("<note>Ola</note>", Render("#component(TestNote \"%{text=$name}\")"));
        }

        [Fact]
        public void BlockComponentsRenderSectionsAndShareTheVariables()
        {
            var template = "#blockcomponent(TestBox %{title=$name, count=$three})\n#header\n<h1>$boxTitle</h1>\n#end\n#row\n<p>$n</p>\n#end\n#end\nafter $boxTitle";

            Assert.Equal("<h1>OLA</h1>\n<p>1</p>\n<p>2</p>\n<p>3</p>\nafter OLA", Render(template));
            Assert.Equal("xx", Render("#blockcomponent(TestRepeat)x#end"));
            Assert.Throws<ViewComponentException>(() => Render("#blockcomponent(TestBox)#end"));
        }
    }
}
