using System.Collections.Generic;
using Velleza;
using Calrario.Net;

namespace Calrario.Module
{
    public static class OfferModule
    {
        private static List<object> _offers;

        /// <summary>
        /// Hands each offer (id, product, money) to the controller's displayOffer; they are asked of
        /// the API the first time and whenever force is set.
        /// </summary>
        public static async void Refresh(bool force)
        {
            if (_offers == null || force)
                _offers = await Api.GetList("offers");
            foreach (var offer in _offers)
                CalrarioController.instance.displayOffer(offer.ToInt("id"), offer as Dynamic);
        }
    }
}
