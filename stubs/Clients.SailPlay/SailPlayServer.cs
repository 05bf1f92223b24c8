// Stand-in for SailPlay itself: an in-memory loyalty service with guests, promo codes,
// purchases, tags and products, and the rules that compute its answers.
using System;
using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;

namespace Clients.SailPlay
{
    public class SailPlayServer
    {
        /// <summary>Share of the total after coupons that an identified guest accrues.</summary>
        public const decimal AccrualShare = 0.05m;

        /// <summary>Share of the total after coupons that a guest may pay with points.</summary>
        public const decimal WriteOffShare = 0.5m;

        /// <summary>The SailPlay that every client talks to.</summary>
        public static SailPlayServer Current { get; set; } = new();

        public List<UserData> Users { get; } = new();
        public List<Promocode> Promocodes { get; } = new();
        public Dictionary<string, List<Tag>> Tags { get; } = new();
        public List<Product> Products { get; } = new();
        public Dictionary<string, Purchase> Purchases { get; } = new();

        public UserData FindUser(KeyValuePair<UserIdParam, object> userId) =>
            userId.Value is string value && value != ""
                ? Users.Find(user => (userId.Key == UserIdParam.Card ? user.Card : user.Phone) == value)
                : null;

        public UserData Answer(UserData user) => user ?? new UserData { Status = ResponceStatus.NotFound };

        public CalcData Calc(Dictionary<CalcParam, object> parameters)
        {
            var user = parameters.TryGetValue(CalcParam.CardNumber, out var card)
                ? FindUser(new(UserIdParam.Card, card))
                : FindUser(new(UserIdParam.Phone, parameters.TryGetValue(CalcParam.PhoneNumber, out var phone) ? phone : null));
            var positions = Price((List<CartPosition>)parameters[CalcParam.Cart], (string[])parameters[CalcParam.Coupons]);
            var total = positions.Sum(position => position.NewPrice);
            return new CalcData
            {
                Status = ResponceStatus.Success,
                Cart = new CalcCart
                {
                    Positions = positions,
                    TotalPoints = user == null ? 0 : Math.Floor(total * AccrualShare),
                    TotalDiscountPointsMaxForUser = user == null ? 0 : Math.Min(user.Points, Math.Floor(total * WriteOffShare))
                }
            };
        }

        /// <summary>Records the purchase once per number: the guest pays with points and accrues new ones.</summary>
        public PurchaseResponceContent CreatePurchase(Dictionary<CreatePurchaseParam, object> parameters, KeyValuePair<UserIdParam, object> userId)
        {
            var number = (string)parameters[CreatePurchaseParam.PurchaseNumber];
            if (Purchases.ContainsKey(number))
                return new PurchaseResponceContent { Status = ResponceStatus.Error };

            var user = FindUser(userId);
            var total = Price((List<CartPosition>)parameters[CreatePurchaseParam.Cart], (string[])parameters[CreatePurchaseParam.CouponCodes])
                .Sum(position => position.NewPrice);
            var purchase = new Purchase
            {
                Number = number,
                UserId = user?.Id,
                Total = total,
                WrittenOff = user == null ? 0 : Math.Min((int)parameters[CreatePurchaseParam.WriteOffPoints], user.Points),
                Accrued = user == null ? 0 : Math.Floor(total * AccrualShare),
                Attributes = parameters[CreatePurchaseParam.PurchaseAttributes]
            };
            Purchases[number] = purchase;
            if (user != null)
                user.Points += purchase.Accrued - purchase.WrittenOff;
            return new PurchaseResponceContent { Status = ResponceStatus.Success };
        }

        /// <summary>Undoes the purchase: the guest gets the points paid back and loses the accrued ones.</summary>
        public DeletedPurchaseResponceContent DeletePurchase(string orderNum)
        {
            if (!Purchases.TryGetValue(orderNum, out var purchase))
                return new DeletedPurchaseResponceContent { Status = ResponceStatus.NotFound };

            Purchases.Remove(orderNum);
            var user = Users.Find(u => u.Id == purchase.UserId);
            if (user != null)
                user.Points += purchase.WrittenOff - purchase.Accrued;
            return new DeletedPurchaseResponceContent { Status = ResponceStatus.Success };
        }

        public PromocodesResponceContent GetPromocodes(KeyValuePair<UserIdParam, object> userId)
        {
            var user = FindUser(userId);
            return user == null
                ? new PromocodesResponceContent { Status = ResponceStatus.NotFound }
                : new PromocodesResponceContent { Status = ResponceStatus.Success, Promocodes = Promocodes.FindAll(p => p.UserId == user.Id) };
        }

        public PromocodesResponceContent SearchPromocode(string promocode)
        {
            var found = Promocodes.FindAll(p => string.Equals(p.Number, promocode, StringComparison.OrdinalIgnoreCase));
            return new PromocodesResponceContent { Status = found.Any() ? ResponceStatus.Success : ResponceStatus.NotFound, Promocodes = found };
        }

        public UserData AddUser(string phone)
        {
            if (Users.Exists(user => user.Phone == phone))
                return new UserData { Status = ResponceStatus.Error };

            var added = new UserData { Id = Users.Select(user => user.Id).DefaultIfEmpty().Max() + 1, Phone = phone, Name = phone };
            Users.Add(added);
            return added;
        }

        public UserData AddCard(int userId, string card)
        {
            var user = Users.Find(u => u.Id == userId);
            if (user == null || Users.Exists(u => u.Card == card))
                return new UserData { Status = ResponceStatus.Error };

            user.Card = card;
            return user;
        }

        public ResponceContentBase UploadProducts(List<Product> products)
        {
            Products.Clear();
            Products.AddRange(products);
            return new ResponceContentBase { Status = ResponceStatus.Success };
        }

        private List<CartPosition> Price(IEnumerable<CartPosition> cart, string[] coupons)
        {
            var percent = Math.Min(100, Promocodes
                .Where(p => p.CanBeApplied && coupons.Contains(p.Number, StringComparer.OrdinalIgnoreCase))
                .Sum(p => p.DiscountPercent));
            return cart.Select(p => new CartPosition
            {
                Num = p.Num,
                Sku = p.Sku,
                Quantity = p.Quantity,
                Price = p.Price,
                NewPrice = Math.Round(p.Price * (100 - percent) / 100, 2)
            }).ToList();
        }
    }

    /// <summary>A purchase that SailPlay recorded.</summary>
    public class Purchase
    {
        public string Number { get; set; }
        public int? UserId { get; set; }
        public decimal Total { get; set; }
        public decimal WrittenOff { get; set; }
        public decimal Accrued { get; set; }
        public object Attributes { get; set; }
    }
}
