namespace DordaVik.FormSetter
{
    public class GridViewSetterBase : Entity.EntityBase { }
}
