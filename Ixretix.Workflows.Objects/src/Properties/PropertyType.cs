namespace Ixretix.Workflows.Objects.Properties
{
    /// <summary>
    /// Data type of a property. Several names are kept for one kind because the parts use them
    /// all: String = Character, Double = Currency = Decimal, Dates = Date, Table = TableField = DynamicList =
    /// PropertyTypeTable.
    /// </summary>
    public enum PropertyType
    {
        Character = 1,
        String = Character,
        Number = 2,
        Date = 3,
        Dates = Date,
        Decimal = 4,
        Double = Decimal,
        Currency = Decimal,
        DynamicList = Table,
        Table = 7,
        TableField = Table,
        PropertyTypeTable = Table,
        Button = 8
    }
}
