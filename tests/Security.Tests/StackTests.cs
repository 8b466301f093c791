/*
 * Tests the EvlaBex Stack: last-in-first-out order, the count, and ToString, which joins the items
 * from bottom to top with ':'.
 */
using EvlaBex;
using Xunit;

namespace Security.Tests
{
    public class StackTests
    {
        [Fact]
        public void PushPopCountAndToString()
        {
            var stack = new Stack<string>();
            stack.Push("a");
            stack.Push("b");
            stack.Push("c");
            Assert.Equal(3, stack.Count);
            Assert.Equal("a:b:c", stack.ToString());

            Assert.Equal("c", stack.Pop());
            Assert.Equal(2, stack.Count);
            Assert.Equal("a:b", stack.ToString());
            stack.Pop();
            stack.Pop();
            // Popping an empty stack returns null instead of throwing, and the count stays at 0.
            Assert.Null(stack.Pop());
            Assert.Equal(0, stack.Count);
        }

        [Fact]
        public void AStackHoldsAsManyItemsAsItsSize()
        {
            // A stack built with size 1 still accepts and returns one item.
            var stack = new Stack<string>(1);
            stack.Push("a");

            Assert.Equal(1, stack.Count);
            Assert.Equal("a", stack.Pop());
        }
    }
}
