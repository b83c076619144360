/*
 * Sorts six mock entries with OrderByMockFunction and checks the resulting order. The mock
 * function's name decides first, then its return type, then its parameters, so an entry with an
 * equal name and type but no parameters comes before one that has them.
 */
using AxUnit.Analyzer.Mocking;
using Target.AxUnit;
using Xunit;

namespace Tests
{
    public class OrderByMockFunctionTests
    {
        /// <summary>
        /// Every entry shares the same mockee, target and call location, so only the mock function
        /// differs between the values compared.
        /// </summary>
        private static MockInformation Mock(AxUnitFunctionDeclaration mockFn)
            => new MockInformation(new AxUnitFunctionDeclaration("Mockee", "int"), mockFn, MockingTarget.Function, new MockCallLocation("t.st", 0));

        [Fact]
        public void OrdersByNameThenReturnTypeThenParameters_MissingDeclarationAsNull()
        {
            var byName = Mock(new AxUnitFunctionDeclaration("b", "int"));
            var byReturnType = Mock(new AxUnitFunctionDeclaration("a", "real"));
            var byParameters = Mock(new AxUnitFunctionDeclaration("a", "int", ("z", "int")));
            var plain = Mock(new AxUnitFunctionDeclaration("a", "int"));
            var missing = Mock(null);
            var upperCase = Mock(new AxUnitFunctionDeclaration("Zeta", "int"));

            var sorted = new[] { missing, byName, byParameters, byReturnType, plain, upperCase };
            System.Array.Sort(sorted, new OrderByMockFunction());

            // Ordinal: upper case sorts before lower case, and "null" among the names.
            Assert.Equal(new[] { upperCase, plain, byParameters, byReturnType, byName, missing }, sorted);
        }
    }
}
