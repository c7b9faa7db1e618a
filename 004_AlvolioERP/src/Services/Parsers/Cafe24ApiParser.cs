/*
 * Turns a JSON order list from an online shop's admin API into OrderRow objects, one for each
 * ordered item. The input may be a root array or an object with an "orders" array; any other shape
 * gives an empty list, while text that is not valid JSON makes JsonDocument.Parse throw. Fields at
 * order level (dates, buyer phone, first receiver, amounts, payment flag) are read once per order
 * and copied onto every item row of that order. The Str and Dec helpers accept missing keys and
 * either string or number tokens, and fall back to an empty string or zero.
 */
using Alvolio.ERP.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Alvolio.ERP.Services.Parsers
{
    /// <summary>
    /// - 카페24 공식 Admin API(JSON) 응답 파싱 → FnOrders 1~24 매핑
    /// - 카페24 JSON 키 이름은 공식 카페24 API 규격 그대로 유지(하드코딩).
    /// * order_id      : 주문 ID (예: 20260910-0000001)
    /// * order_date    : 주문 일시(KST, ±09:00 오프셋)
    /// * billing_name  : 주문자 성명
    /// * receivers[]   : 수령자(name, cellphone, zipcode, address1, address2,
    ///                  address_full, shipping_message)
    /// * actual_order_amount : order_price_amount(주문액), shipping_fee(배송비)
    /// * paid          : 결제상태(T/F)
    /// * items[]       : product_name/product_no/product_code/custom_product_code/
    ///                  custom_variant_code(내부코드), option_value(규격),
    ///                  quantity(수량), product_price(단가, option_price 합산)
    /// </summary>
    public class Cafe24ApiParser
    {
        // -- Cafe24 Admin API v2 JSON 키 (공식 규격 그대로) --
        private const string F_ORDER_ID = "order_id";
        private const string F_ORDER_DATE = "order_date";

        private const string F_BILLING_NAME = "billing_name";
        /// <summary>
        /// buyer is a nested object; the two phone keys below are read inside it, not on the order.
        /// </summary>
        private const string F_BUYER = "buyer";
        private const string F_BUYER_CELLPHONE = "cellphone";
        private const string F_BUYER_PHONE = "phone";

        private const string F_RECEIVERS = "receivers";
        /// <summary>
        /// These receiver keys are read only from the first element of receivers.
        /// </summary>
        private const string F_RCV_NAME = "name";
        private const string F_RCV_CELLPHONE = "cellphone";
        private const string F_RCV_PHONE = "phone";
        private const string F_RCV_ZIPCODE = "zipcode";
        private const string F_RCV_ADDR_FULL = "address_full";
        private const string F_RCV_ADDR1 = "address1";
        private const string F_RCV_ADDR2 = "address2";
        private const string F_RCV_SHIP_MSG = "shipping_message";

        /// <summary>
        /// actual_order_amount is a nested object that holds order_price_amount and shipping_fee.
        /// </summary>
        private const string F_ACTUAL_AMOUNT = "actual_order_amount";
        private const string F_ORDER_PRICE = "order_price_amount";
        private const string F_SHIPPING_FEE = "shipping_fee";
        private const string F_PAID = "paid";

        private const string F_ITEMS = "items";
        private const string F_PRODUCT_NAME = "product_name";
        private const string F_OPTION_VALUE = "option_value";
        private const string F_QUANTITY = "quantity";
        private const string F_PRODUCT_PRICE = "product_price";
        private const string F_OPTION_PRICE = "option_price";
        private const string F_PAYMENT_DATE = "payment_date";
        private const string F_PRODUCT_CODE = "product_code";
        private const string F_PRODUCT_NO = "product_no";
        private const string F_CUSTOM_VARIANT = "custom_variant_code";
        private const string F_CUSTOM_PRODUCT = "custom_product_code";

        /// <summary>
        /// 카페24 주문 JSON 파싱 (orders 배열 또는 루트 배열)
        /// </summary>
        public List<OrderRow> ParseJson(string json)
        {
            // Blank input returns the empty list without parsing.
            var result = new List<OrderRow>();
            if (string.IsNullOrWhiteSpace(json))
                return result;

            // The using declaration disposes the document when the method returns. Every value is
            // copied into strings and decimals before then, so the returned rows hold no
            // JsonElement.
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;

            JsonElement orders;
            if (root.ValueKind == JsonValueKind.Array)
                orders = root;
            else if (!root.TryGetProperty("orders", out orders) || orders.ValueKind != JsonValueKind.Array)
                return result;

            // Counts item rows across all orders starting at 1, so No is the row's position in the
            // result and not its position within its order.
            int no = 0;
            foreach (var o in orders.EnumerateArray())
            {
                // * order_id 는 필수
                string orderId = Str(o, F_ORDER_ID);
                // An order with no order_id is skipped together with all its items, and it does
                // not advance the row count.
                if (string.IsNullOrWhiteSpace(orderId))
                    continue;

                string orderDate = ToErpDate(Str(o, F_ORDER_DATE));
                string jname = Str(o, F_BILLING_NAME);
                string payKind = Str(o, F_PAID);

                // 주문자 연락처 (cellphone 우선, 없으면 phone)
                string jtel = "";
                if (o.TryGetProperty(F_BUYER, out var buyer) && buyer.ValueKind == JsonValueKind.Object)
                {
                    jtel = Str(buyer, F_BUYER_CELLPHONE);
                    if (string.IsNullOrWhiteSpace(jtel)) jtel = Str(buyer, F_BUYER_PHONE);
                }

                // 수령자(받는분) 1번째
                string bname = "", btel = "", bzip = "", bjuso = "", bmsg = "";
                // Only the first receiver is used; any further receivers are ignored, and an empty
                // array leaves every receiver field blank.
                if (o.TryGetProperty(F_RECEIVERS, out var recs)
                    && recs.ValueKind == JsonValueKind.Array && recs.GetArrayLength() > 0)
                {
                    var rcv = recs[0];
                    bname = Str(rcv, F_RCV_NAME);
                    btel = Str(rcv, F_RCV_CELLPHONE);
                    if (string.IsNullOrWhiteSpace(btel)) btel = Str(rcv, F_RCV_PHONE);
                    bzip = Str(rcv, F_RCV_ZIPCODE);
                    // address_full is used when present. Otherwise address1 and address2 are
                    // joined with a space and trimmed, so a missing part leaves no stray space.
                    bjuso = Str(rcv, F_RCV_ADDR_FULL);
                    if (string.IsNullOrWhiteSpace(bjuso))
                        bjuso = $"{Str(rcv, F_RCV_ADDR1)} {Str(rcv, F_RCV_ADDR2)}".Trim();
                    bmsg = Str(rcv, F_RCV_SHIP_MSG);
                }

                // 금액
                decimal buyAmt = 0, shipFee = 0;
                // When the amount object is missing, both amounts stay 0. These are order totals
                // and are repeated on every item row of the order.
                if (o.TryGetProperty(F_ACTUAL_AMOUNT, out var amt))
                {
                    buyAmt = Dec(amt, F_ORDER_PRICE);
                    shipFee = Dec(amt, F_SHIPPING_FEE);
                }

                // 품목 → 행
                if (o.TryGetProperty(F_ITEMS, out var items) && items.ValueKind == JsonValueKind.Array)
                {
                    // Restarts at 1 for each order and feeds Okey, so the third item of an order
                    // gets "{orderId}_003". Past 999 the number grows to four digits instead of
                    // being cut.
                    int bgno = 0;
                    foreach (var it in items.EnumerateArray())
                    {
                        bgno++;
                        no++;
                        // 내부코드(자체규격) 우선 → 상품코드(sjcode)
                        string selfCode = Str(it, F_CUSTOM_VARIANT);
                        if (string.IsNullOrWhiteSpace(selfCode))
                            selfCode = Str(it, F_CUSTOM_PRODUCT);
                        string mallCode = Str(it, F_PRODUCT_CODE);
                        if (string.IsNullOrWhiteSpace(mallCode))
                            mallCode = Str(it, F_PRODUCT_NO);

                        // Ck and Selected are fixed for every row. Tg adds option_price to
                        // product_price, so 10000 plus 2000 gives a unit price of 12000; a missing
                        // price counts as 0.
                        result.Add(new OrderRow
                        {
                            No = no,
                            Selected = true,
                            Xkey = orderId,
                            Okey = $"{orderId}_{bgno:000}",

                            Ck = "A",
                            Jdate = orderDate,
                            Kdate = ToErpDate(Str(o, F_PAYMENT_DATE)),

                            Jname = jname,
                            Jtel = jtel,

                            Bname = bname,
                            Btel = btel,
                            Bzip = bzip,
                            Bjuso = bjuso,
                            Bmsg = bmsg,

                            BuyAmt = buyAmt,
                            ShipFee = shipFee,
                            PayKind = payKind,

                            OrderProductName = Str(it, F_PRODUCT_NAME),
                            OrderProductSpec = Str(it, F_OPTION_VALUE),
                            Su = Dec(it, F_QUANTITY),
                            Tg = Dec(it, F_PRODUCT_PRICE) + Dec(it, F_OPTION_PRICE),

                            MallCode = mallCode,
                            SelfCode = selfCode
                        });
                    }
                }
            }
            // An order with no items array adds no rows.
            return result;
        }

        // ---------------- 유틸 ----------------

        /// <summary>
        /// ISO-8601(±09:00 오프셋) → ERP 표준 날짜(yyyy-MM-dd HH:mm:ss).
        /// 파싱 실패 시 "T" 공백 치환 후 오프셋 제거, 최대 19자.
        /// </summary>
        private static string ToErpDate(string iso)
        {
            // The parsed value is formatted with its own offset, so the clock time stays as
            // written and is not converted to local time.
            if (string.IsNullOrWhiteSpace(iso)) return "";
            if (DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out var dto))
            {
                return dto.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            // "2026-09-10T10:00:00+09:00" → 앞 19자만
            string s = iso.Replace('T', ' ');
            // The search for '+' starts at index 11, after the date part. The length check keeps
            // the start index within the string. After the cut at '+', the 19-character cap trims
            // what is left; for example, a "-hh:mm" offset after full seconds is cut off by this
            // cap.
            int plus = s.Length >= 11 ? s.IndexOf('+', 11) : -1;
            if (plus > 0) s = s.Substring(0, plus);
            return s.Length > 19 ? s.Substring(0, 19) : s;
        }

        /// <summary>문자열 필드 읽기(숫자 토큰도 문자열로), 키 없으면 빈 문자열</summary>
        private static string Str(JsonElement el, string key)
            => el.TryGetProperty(key, out var v)
               && v.ValueKind != JsonValueKind.Null
               && v.ValueKind != JsonValueKind.Undefined
                ? (v.ValueKind == JsonValueKind.Number ? v.GetRawText() : (v.GetString() ?? ""))
                : "";

        /// <summary>숫자 필드 읽기(문자열/숫자 토큰 모두 허용)</summary>
        private static decimal Dec(JsonElement el, string key)
        {
            // A missing key gives 0. Strings are parsed with NumberStyles.Any in the invariant
            // culture, so "1,000" reads as 1000. Unparseable text, numbers outside the decimal
            // range and other token kinds all give 0.
            if (!el.TryGetProperty(key, out var v)) return 0;
            if (v.ValueKind == JsonValueKind.String)
                return decimal.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
            if (v.ValueKind == JsonValueKind.Number)
                return v.TryGetDecimal(out var d) ? d : 0;
            return 0;
        }
    }
}
