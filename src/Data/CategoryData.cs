using System.Collections.Generic;

namespace Renlerio.CalcEngine.Data
{
    /// <summary>
    /// The selections of one category by their number; selection order is key order.
    /// </summary>
    public class CategoryData : SortedDictionary<int, SelectionData>
    {
    }
}
