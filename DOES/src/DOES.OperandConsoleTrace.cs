using System;

namespace DOES {
    /// <summary>
    /// DOES field, array or property reference on stack
    /// </summary>
    public class DOESOperand {
        /// <summary>
        /// 1 = Static field
        /// 2 = Static property
        /// 3 = Regular field (defined within static method)
        /// 4 = Regular variable (local or parameter, defined within static method)
        /// </summary>
        public int         Type     = 0;

        /// <summary>
        /// String that holds object identity. For local variables & parameters, string that holds variable name
        /// </summary>
        public string      Object;

        /// <summary>
        /// Array member lookup (from right to left): This.Field1.Field2[Operand12][0]
        /// </summary>
        public string[]    Members;

        /// <summary>
        /// Name of final method to invoke (optional)
        /// </summary>
        public string      Method;

        /// <summary>
        /// Parameter values for method (optional)
        /// </summary>
        public string[]    Parameters;
    }
}

namespace DOES {
    /// <summary>
    /// DOES console implementation
    /// </summary>
    public interface IDOESConsole {
        /// <summary>
        /// Console.Write([Val]);
        /// </summary>
        /// <param name="_val">Text value to display</param>
        void Write(string _val);
    }
    /// <summary>
    /// DOES Debug trace session
    /// </summary>
    public interface IDOESTrace : IDisposable {
        /// <summary>
        /// Do step-by-step debugging
        /// </summary>
        /// <param name="Prg">Interpreter active expression 
        /// <para>DOESInterpreter.Set = "Foo.Bar.FooBar(); Foo.Bar.FooBar2();";</para>
        /// </param>
        /// <param name="i">Active index being used within DOES interpreter, example:
        /// <para>If DOESInterpreter.Set = "Foo.Bar.FooBar(); Foo.Bar.FooBar2();"</para>
        /// Step(DOESInterpreter.Set, 18);
        /// </param>
        int Step(string Prg, int i);
    }
}
