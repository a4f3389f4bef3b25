/*
 * Tests the Does expression engine through variables declared in the constructor. Expressions call
 * members of .NET types and dto, and use arithmetic, comparison, logical and text operators.
 * Execute runs lists of statements separated by semicolons and can assign variables. Each fault
 * must make Evaluate or Execute return null with ErrorMessage set, and the next good call must
 * clear that message again.
 */
using System;
using CaldeVio;
using DOES;
using Xunit;

namespace AzGetOrders.Tests
{
    public class DoesTests
    {
        Does d = new Does();

        public DoesTests()
        {
            // Init runs before any Declare. The five variables cover text, decimal, integer, date
            // and array values.
            d.Init();
            d.Declare("AmazonOrderId", "302-1234567-7654321");
            d.Declare("OrderTotal_Amount", 12345.678m);
            d.Declare("Quantity", 3);
            d.Declare("PurchaseDate", new DateTime(2024, 5, 1, 10, 20, 30));
            d.Declare("Names", new[] { "a", "b" });
        }

        /// <summary>
        /// Ok also fails the test whenever ErrorMessage is not empty, so every caller checks for a
        /// clean evaluation.
        /// </summary>
        object Ok(string expression)
        {
            object v = d.Evaluate(expression);
            Assert.Equal("", d.ErrorMessage);
            return v;
        }

        [Fact]
        public void MappingExpressions()
        {
            // 12345.678 / 1000 is 12.345678, which rounds to 12.35 and stays a decimal.
            Assert.Equal(12.35m, Ok("Math.Round(OrderTotal_Amount / 1000, 2)"));
            Assert.Equal("302", Ok("AmazonOrderId.Substring(0, 3)"));
            Assert.Equal("20240501", Ok("PurchaseDate.ToString(\"yyyyMMdd\")"));
            Assert.Equal("20240501102030", Ok("dto.DToS(PurchaseDate)"));
            Assert.Equal(19, Ok("AmazonOrderId.Length"));
            Assert.Equal("b", Ok("Names[1]"));
            // Indexing a string gives a char, '3', not a string.
            Assert.Equal('3', Ok("AmazonOrderId[0]"));
            Assert.Equal(2024, Ok("DateTime.MinValue.AddYears(2023).Year"));
            Assert.Equal("X-Y", Ok("String.Join(\"-\", \"X\", \"Y\")"));
            Assert.Equal(5, Ok("Convert.ToInt32(\"5\")"));
            // dto is among the static types, which is why dto.DToS can be called from an
            // expression.
            Assert.Contains(typeof(dto), Does.StaticTypes);
        }

        [Fact]
        public void Operators()
        {
            Assert.Equal(7, Ok("1 + 2 * 3"));
            Assert.Equal(9, Ok("(1 + 2) * 3"));
            Assert.Equal(1, Ok("7 % 3"));
            // Two ints divide as integers, so 7 / 2 is 3. A literal with a point is a decimal, so
            // 7 / 2.0 gives 3.5m.
            Assert.Equal(3, Ok("7 / 2"));
            Assert.Equal(3.5m, Ok("7 / 2.0"));
            Assert.Equal(4.5m, Ok("Quantity + 1.5"));
            Assert.Equal(-2, Ok("-Quantity + 1"));
            Assert.Equal(false, Ok("!(Quantity == 3)"));
            Assert.Equal(true, Ok("Quantity >= 3 && Quantity < 4 && Quantity != 2"));
            Assert.Equal(true, Ok("Quantity > 5 || Quantity <= 3"));
            // Int and decimal compare by value, so 3 == 3.0 is true.
            Assert.Equal(true, Ok("3 == 3.0"));
            Assert.Equal(true, Ok("null == null"));
            Assert.Equal(false, Ok("AmazonOrderId == null"));
            Assert.Equal(true, Ok("PurchaseDate > DateTime.MinValue"));
            Assert.Null(Ok("null"));
        }

        [Fact]
        public void TextJoinsAndEscapes()
        {
            Assert.Equal("Qty: 3", Ok("\"Qty: \" + Quantity"));
            // A text operand turns + into joining, so 3 + "1" gives "31", and null joins as
            // nothing.
            Assert.Equal("31", Ok("Quantity + \"1\""));
            // A backslash escapes a quote or a backslash, and a semicolon inside quotes is plain
            // text.
            Assert.Equal("a\"b\\c;", Ok("\"a\\\"b\\\\c;\""));
            Assert.Equal("ab", Ok("\"a\" + null + \"b\""));
        }

        [Fact]
        public void ExecuteAssignsAndReturnsTheLast()
        {
            // Execute returns the value of the last statement. Assigned variables stay for later
            // calls, and names match without regard to case, so x is read back as X.
            Assert.Equal(2, d.Execute("x = 1; x + 1"));
            Assert.Equal("", d.ErrorMessage);
            Assert.Equal(1, d.Evaluate("X"));
            // Empty statements between semicolons are skipped, and a semicolon inside text does
            // not split the statement.
            Assert.Equal("a;b", d.Execute(" y = \"a;b\" ; ; Y "));
            Assert.Equal(4, d.Execute("Quantity = Quantity + 1; Quantity"));
            // Evaluate accepts a single expression only, so a semicolon there is an error.
            Assert.Null(d.Evaluate("1; 2"));
            Assert.Contains("Unexpected ';'", d.ErrorMessage);
        }

        [Fact]
        public void ReleaseOneOrAll()
        {
            // Release trims and folds the name, ignores a name that is unknown and leaves other
            // variables in place. "*" releases all of them.
            d.Release(" quantity");
            d.Release("unknown");
            Assert.Null(d.Evaluate("Quantity"));
            Assert.Contains("Unknown variable Quantity", d.ErrorMessage);
            Assert.Equal("302", Ok("AmazonOrderId.Substring(0, 3)"));
            d.Release("*");
            Assert.Null(d.Evaluate("AmazonOrderId"));
            Assert.NotEqual("", d.ErrorMessage);
            d.Declare("AmazonOrderId", "1");
            Assert.Equal("1", Ok("AmazonOrderId"));
        }

        /// <summary>
        /// Positions are 1-based. In "1 +" the end of text is reported at 4, one past the last
        /// character.
        /// </summary>
        [Theory]
        [InlineData("Missing + 1", "Unknown variable Missing at position 1")]
        [InlineData("1 +", "Unexpected 'end of text' at position 4")]
        [InlineData("(1 + 2", "')' expected")]
        [InlineData("1 2", "Unexpected '2' at position 3")]
        [InlineData("\"abc", "Unclosed text at position 1")]
        [InlineData("AmazonOrderId.Nothing", "Unknown member Nothing of String")]
        [InlineData("Math.Nothing(1)", "Unknown member Nothing of Math")]
        [InlineData("Quantity / 0", "divide by zero")]
        [InlineData("1 # 2", "Unexpected character '#'")]
        [InlineData("OrderTotal_Amount + 1.5 * Math.PI", "Operator '*' cannot be applied to operands of type 'decimal' and 'double' at position 25")]
        [InlineData("Quantity && true", "Logical value expected")]
        public void FaultsGiveMessageAndNull(string expression, string message)
        {
            // A good evaluation first shows that each fault message comes from the expression
            // under test.
            d.Evaluate("1");
            Assert.Null(d.Evaluate(expression));
            Assert.Contains(message, d.ErrorMessage);
            // The same fault after an assignment makes the whole Execute list return null.
            Assert.Null(d.Execute("a = 1; " + expression));
            Assert.NotEqual("", d.ErrorMessage);
            // The next good evaluation clears the message.
            Assert.Equal(1, d.Evaluate("1"));
            Assert.Equal("", d.ErrorMessage);
        }
    }
}
