/*
 * Builds DarkView syntax trees by hand, with no parser, and renders or evaluates them against
 * small model objects. The tests check output, scope lookup, truth tests and error kinds. Renderer
 * takes the models innermost first: a name missing on the first model is looked up on the next,
 * and outer scope 1 reaches the second model. Every node shares one fixed Bookmark as its source
 * position.
 */
using System;
using System.IO;
using System.Linq;
using DarkView;
using DarkView.ast;
using Xunit;

namespace Obvolio.Tests
{
    public class DarkViewTests
    {
        public class Page
        {
            public string Name { get; set; } = "World";
            public int Count { get; set; } = 3;
            public string Greet(string who) => "Hello " + who;
        }

        public class Site
        {
            public string Name { get; set; } = "Outer";
            public string Title { get; set; } = "Site";
        }

        // Writes an expression's value: the statement a parser would make of "{expr}".
        class Expr : Statement
        {
            /// <summary>
            /// The expression that is evaluated each time the statement renders.
            /// </summary>
            readonly ExprNode _e;
            internal Expr(ExprNode e) : base(null) { _e = e; }
            /// <summary>
            /// Left empty, so this statement adds nothing to a dump.
            /// </summary>
            internal override void Dump(int iIndent) { }
            internal override void Render(Renderer r) => r.Output.Write(_e.Evaluate(r));
        }

        static readonly Bookmark B = new Bookmark("test", 1, 1);
        /// <summary>
        /// A property read with no target, so the name is resolved against the renderer's scopes.
        /// </summary>
        static ExprNode Var(string name) => new ExprNodeProperty(B, null, name);
        static ExprNode Lit(object v) => new ExprNodeLiteral(B, v);

        [Fact]
        public void CodeBlock_RendersContentAndExpressions()
        {
            var greet = new ExprNodeMethod(B, null, "Greet");
            greet.Arguments.Add(Lit("Bob"));
            var parts = new Statement[]
            {
                new StatementContent(B, "Hi "), new Expr(Var("Name")),
                new StatementContent(B, " "), new Expr(new ExprNodeProperty(B, Var("Name"), "Length")),
                new StatementContent(B, " "), new Expr(new ExprNodeMethod(B, Var("Name"), "ToUpper")),
                new StatementContent(B, " "), new Expr(greet),
                new StatementContent(B, " "), new Expr(new ExprNodeBinary(B, OperatorTypes.add,
                    new ExprNodeBinary(B, OperatorTypes.multiply, Var("Count"), Lit(2)), Lit(1))),
                new StatementContent(B, " "), new Expr(new ExprNodeUnary(B, OperatorTypes.negate, Var("Count"))),
                new StatementContent(B, " "), new Expr(new ExprNodeTernary(B,
                    new ExprNodeBinary(B, OperatorTypes.compare_gt, Var("Count"), Lit(2.5)), Lit("many"), Lit("few"))),
                new StatementContent(B, " "), new Expr(new ExprNodeProperty(B, new ExprNodeOuter(B, 1), "Name")),
                new StatementContent(B, " "), new Expr(Var("Title")),
            };
            var block = new CodeBlock(B);
            foreach (var s in parts)
                block.AddStatement(s);

            var w = new StringWriter();
            // Page is the inner scope and Site the outer one. Title is missing on Page, so it
            // resolves to "Site", and outer scope 1 gives Site's Name, "Outer". With Count 3,
            // Count * 2 + 1 is 7 and negation gives -3. 3 > 2.5 compares an int with a double and
            // picks "many".
            block.Render(new Renderer(w, new Page(), new Site()));
            Assert.Equal("Hi World 5 WORLD Hello Bob 7 -3 many Outer Site", w.ToString());
        }

        [Fact]
        public void UndefinedVariable_TestsFalse_ButThrowsWhenUsed()
        {
            var r = new Renderer(new StringWriter(), new Page());
            // An undefined name counts as false in a truth test. So "not" gives true, "and" gives
            // false, and "or" short-circuits on the truthy 1 before it reaches the name.
            Assert.False(Var("Missing").EvaluateBool(r));
            Assert.Equal(true, new ExprNodeUnary(B, OperatorTypes.logical_not, Var("Missing")).Evaluate(r));
            Assert.Equal(false, new ExprNodeBinary(B, OperatorTypes.logical_and, Var("Missing"), Lit(true)).Evaluate(r));
            Assert.Equal(true, new ExprNodeBinary(B, OperatorTypes.logical_or, Lit(1), Var("Missing")).Evaluate(r));
            // Taking the value itself, rather than its truth, throws UndefinedError.
            Assert.Throws<UndefinedError>(() => Var("Missing").Evaluate(r));
            // A call on a null value is a hard error, not an undefined one.
            Assert.Throws<CompileError>(() => new ExprNodeMethod(B, Lit(null), "ToString").EvaluateBool(r));
        }

        [Fact]
        public void MethodThroughTheOuterScopeIsFound()
        {
            // The outer scope proxy is an IDynamic object
            var greet = new ExprNodeMethod(B, new ExprNodeOuter(B, 1), "Greet");
            greet.Arguments.Add(Lit("Bob"));
            // The models are swapped here, so outer scope 1 is the Page and Greet is called on it.
            Assert.Equal("Hello Bob", greet.Evaluate(new Renderer(new StringWriter(), new Site(), new Page())));
        }

        [Fact]
        public void IntComputedByAnOperatorPassesToAnIntParameter()
        {
            var r = new Renderer(new StringWriter(), new Page());
            var substring = new ExprNodeMethod(B, Var("Name"), "Substring");
            substring.Arguments.Add(new ExprNodeBinary(B, OperatorTypes.subtract, Var("Count"), Lit(2)));
            // Count - 2 is 1, passed as Substring's int start index, which gives "World" without
            // its first letter.
            Assert.Equal("orld", substring.Evaluate(r));
        }

        [Fact]
        public void LazySequenceTestsTrueWhenItHasAnItem()
        {
            var r = new Renderer(new StringWriter(), new Page());
            // A deferred Where sequence tests true when it yields at least one item and false when
            // it yields none.
            Assert.True(Lit(Enumerable.Range(0, 2).Where(x => x > 0)).EvaluateBool(r));
            Assert.False(Lit(Enumerable.Range(0, 2).Where(x => x > 5)).EvaluateBool(r));
        }

        [Fact]
        public void CodeBlockDumpsItsBraces()
        {
            var block = new CodeBlock(B);
            block.AddStatement(new StatementContent(B, "Hi"));
            // Dump writes to Console, so its output is captured in a StringWriter. The old writer
            // is put back in finally even if Dump throws.
            var old = Console.Out;
            var w = new StringWriter();
            Console.SetOut(w);
            try { block.Dump(1); }
            finally { Console.SetOut(old); }
            // Indent level 1 becomes four spaces before each brace.
            Assert.StartsWith("    {" + System.Environment.NewLine, w.ToString());
            Assert.EndsWith("    }" + System.Environment.NewLine, w.ToString());
        }
    }
}
