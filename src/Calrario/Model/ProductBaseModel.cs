using Velleza;

namespace Calrario.Model
{
    /// <summary>
    /// A store product as the API describes it.
    /// </summary>
    public class ProductBaseModel : JsonModel
    {
        public string Id;
        public long Money;

        public override void Deserialize(object json)
        {
            Id = json.ToString("id");
            Money = json.ToLong("money");
        }
    }
}
