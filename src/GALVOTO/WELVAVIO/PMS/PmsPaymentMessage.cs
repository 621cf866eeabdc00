/*
 * Reads a PMS payment message's positional fields into typed amounts, lets callers reverse or
 * currency-convert them, and writes the results back into the same field slots. InitPmsFields
 * parses fld, using cin for input numbers and cout for precision. MakeReversal and
 * CurrencyConversion change the values, then call UpdatePmsFields to write them back. The layout
 * starts at index 3, or 4 for a room charge, with tender media and payment total. Next come four
 * count-prefixed arrays: item, discount, service and tax amounts. An 8-field trailer starts at
 * tail and holds check number, RVC, GSTN, open date, open time and previous payments.
 */
using System;
using System.Globalization;
using System.Text;

using GALVOTO.WELVAVIO.Utilities;

namespace GALVOTO.WELVAVIO.PMS
{
	/// <summary>
	/// Enhanced payment message with CheckTransaction <TA></TA>
	/// Enhanced fields:
	///	CK_DATE - Date check opened	(YYYYMMDD)
	///	CK_TIME - Time check opened	(HH:MM:SS)
	///	CK_NUM  - Check number		(integer)
	///	PREV_PAY- Previous payments total (decimal) for partial payments
	/// Optional fields:
	///	TOT_TAIL- Tender media + SI (readonly, not required)
	///	TRAN_SI - Array of Service Item charges(decimal) for updated TA
	///	TRAN_SVC- Array of Service charges	(decimal) for updated TA
	///	TRAN_DSC- Array of Discount charges	(decimal) for updated TA
	///	TRAN_TAX- Array of Tax charges		(decimal) for updated TA
	///	GSTN	- GSTN, this guest, from guest profile	(integer) for updated TA
	///	RVC		- Revenue Center (outlet)				(integer) for updated TA
	/// </summary>
	public class PmsPaymentMessage: EnhancedPmsMessage
	{
		/// <summary>
		/// Set when fields 1 and 2 are non-blank and field 3 starts with 'S'; this shifts every
		/// following field by one.
		/// </summary>
		protected bool roomchg=false;
		protected int tmed=0;
		protected int gst=0;
		protected int rvc=0;
		protected int cknum=0;
		protected DateTime ckopen=DateTime.MinValue;
		/// <summary>
		/// Cursor while parsing; afterwards the first index of the 8-field trailer.
		/// </summary>
		protected int tail=0;
		protected decimal payttl=0;
		protected decimal prevpay=0;
		protected decimal[] si=null;
		protected decimal[] dsci=null;
		protected decimal[] svci=null;
		protected decimal[] taxi=null;
		/// <summary>
		/// Smallest currency step, recomputed from cout; 2 decimal digits give 0.01.
		/// </summary>
		private decimal mde=(decimal)0.01;
		private string cfmt="N2";
		/// <summary>
		/// cin parses incoming amounts and cout formats outgoing ones; both default to ru-RU.
		/// </summary>
		private CultureInfo cin = null;
		private CultureInfo cout= null;
		private bool addontax=false;

		public PmsPaymentMessage()
		{
			cin = new CultureInfo("ru-RU");
			cout= new CultureInfo("ru-RU");
		}

		public PmsPaymentMessage(CultureInfo mci, CultureInfo pci, string msg, bool atax):base(msg)
		{
			cin = mci;
			cout= pci;
			addontax= atax;
			InitPmsFields();
		}

		public PmsPaymentMessage(CultureInfo mci, CultureInfo pci, EnhancedPmsMessage msg, bool atax)
		{
			cin = mci;
			cout= pci;
			addontax= atax;
			uws	= msg.Uws;
			header=msg.Header;
			body  =msg.Body;
			enhanced=true;
			seq		=msg.Seq;
			fld		=msg.Fields;
			InitPmsFields();
		}

		public bool IsRoomCharge
		{
			get{return roomchg;}
		}
		public int Tmed
		{
			get{return tmed;}
		}
		public int Rvc
		{
			get{return rvc;}
		}
		public int CkNum
		{
			get{return cknum;}
		}
		public int Tail
		{
			get{return tail;}
		}
		public decimal PayTtl
		{
			get{return payttl;}
		}
		public decimal PrevPay
		{
			get{return prevpay;}
		}
		public DateTime ChkOpen
		{
			get{return ckopen;}
		}

		protected void InitPmsFields()
		{
			// update precision by requested display culture
			mde = 1/(decimal)Math.Pow(10,cout.NumberFormat.CurrencyDecimalDigits);
			cfmt = "N"+cout.NumberFormat.CurrencyDecimalDigits.ToString();

			// With fewer than 8 fields nothing is parsed and every value keeps its default.
			if(fld.Length>=8)
			{
				try
				{
					tail=3;
					if(fld[1].Trim().Length!=0 && fld[2].Trim().Length!=0 && fld[3][0]=='S')
					{
						roomchg=true;
						tail++;
					}
					tmed=Convert.ToInt32(fld[tail++]);

					// The decimal separator comes from the payment total field, so "12,50" and
					// "12.50" both parse as 12.5, and the other amounts must use the same
					// separator.
					cin.NumberFormat.CurrencyDecimalSeparator = ".";
					int ml=fld[tail].IndexOfAny(new char[]{'.',','});
					if(ml>=0) cin.NumberFormat.CurrencyDecimalSeparator = fld[tail][ml].ToString();
					cin.NumberFormat.NumberDecimalSeparator = cin.NumberFormat.CurrencyDecimalSeparator;

					payttl=Convert.ToDecimal(fld[tail++],cin);

					// Each array is preceded by its count, e.g. "2","10.00","5.00" gives two
					// items.
					si=new decimal[Convert.ToInt32(fld[tail++])];
					for(int i=0;i<si.Length;i++)
						si[i]=Convert.ToDecimal(fld[tail++],cin);
					dsci=new decimal[Convert.ToInt32(fld[tail++])];
					for(int i=0;i<dsci.Length;i++)
						dsci[i]=Convert.ToDecimal(fld[tail++],cin);
					svci=new decimal[Convert.ToInt32(fld[tail++])];
					for(int i=0;i<svci.Length;i++)
						svci[i]=Convert.ToDecimal(fld[tail++],cin);
					taxi=new decimal[Convert.ToInt32(fld[tail++])];
					for(int i=0;i<taxi.Length;i++)
						taxi[i]=Convert.ToDecimal(fld[tail++],cin);

					Log.Line(3,"Trailer index: {0} of {1}", tail, fld.Length);

					// check is it valid tail position?
					if(tail<fld.Length-11 || tail>fld.Length-8)
					{
						tail=fld.Length-8;
						Log.Line(1,"Invalid trailer index! Set to: {0}", tail);
					}

					// Offsets tail+1 and tail+2 are not read.
					cknum=Convert.ToInt32  (fld[tail]);
					rvc  =Convert.ToInt32  (fld[tail+3]);
					gst  =Convert.ToInt32  (fld[tail+4]);
					string CkDate= fld[tail+5];
					string CkTime= fld[tail+6];
			
					// Date is yyyyMMdd. Time is HH:mm:ss, so offsets 3 and 6 skip the colons.
					ckopen = new DateTime(
						Convert.ToInt32(CkDate.Substring(0,4)),
						Convert.ToInt32(CkDate.Substring(4,2)),
						Convert.ToInt32(CkDate.Substring(6,2)),
						Convert.ToInt32(CkTime.Substring(0,2)),
						Convert.ToInt32(CkTime.Substring(3,2)),
						Convert.ToInt32(CkTime.Substring(6,2)));
					prevpay=Convert.ToDecimal(fld[tail+7],cin);
				}
				catch(Exception ex)
				{
					Log.Line(1,"!!! InitPmsFields: {0}",ex.Message);
					// Rethrown so a malformed message fails construction instead of leaving
					// partial values.
					throw;
				}
			}
		}

		protected string OutStr(decimal val)
		{
			return val.ToString(cfmt, cout);
		}

		protected void UpdatePmsFields()
		{
			// Writes only when the trailer fits inside fld and tail is at least the total array
			// lengths plus 7. Errors below are logged, not rethrown.
			if(fld.Length>=tail+8 && 
				tail>=(si.Length+dsci.Length+svci.Length+taxi.Length+4+3/*RvcGst*/))
			{
				int tmpi=3;
				if(roomchg)tmpi++;

				try
				{
					fld[tmpi++]=tmed.ToString();
					fld[tmpi++]=OutStr(payttl);

					fld[tmpi++]=si.Length.ToString();
					for(int i=0;i<si.Length;i++)
						fld[tmpi++]=OutStr(si[i]);
					fld[tmpi++]=dsci.Length.ToString();
					for(int i=0;i<dsci.Length;i++)
						fld[tmpi++]=OutStr(dsci[i]);
					fld[tmpi++]=svci.Length.ToString();
					for(int i=0;i<svci.Length;i++)
						fld[tmpi++]=OutStr(svci[i]);
					fld[tmpi++]=taxi.Length.ToString();
					for(int i=0;i<taxi.Length;i++)
						fld[tmpi++]=OutStr(taxi[i]);

					fld[tail]=cknum.ToString();
					fld[tail+3]=rvc.ToString();
					fld[tail+4]=gst.ToString();
					fld[tail+5]=ckopen.ToString("yyyyMMdd");
					fld[tail+6]=ckopen.ToString("HH:mm:ss");
					fld[tail+7]=OutStr(prevpay);
				}
				catch(Exception ex)
				{
					Log.Line(1,"!!! UpdatePmsFields: {0}",ex.Message);
				}
			}
		}

		public void MakeReversal()
		{
			// Moves the payment into previous payments and then negates everything, e.g. prevpay 0
			// and payttl 100 become prevpay 100 and payttl -100.
			prevpay+=payttl;
			payttl = -payttl;
			for(int i=0;i<si.Length;i++)
				si[i]=-si[i];
			for(int i=0;i<dsci.Length;i++)
				dsci[i]=-dsci[i];
			for(int i=0;i<svci.Length;i++)
				svci[i]=-svci[i];
			for(int i=0;i<taxi.Length;i++)
				taxi[i]=-taxi[i];
			gst=-gst;
			UpdatePmsFields();
		}

		internal protected decimal Round(decimal val)
		{
			// Rounds half away from zero to cout's currency digits, e.g. 1.005 becomes 1.01 with 2
			// digits.
			return Decimal.Round(val, Math.Abs(cout.NumberFormat.CurrencyDecimalDigits),
				MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Makes the entries add up to ttl by adding or removing mde steps on the entry with the
		/// largest magnitude. E.g. {3.33,3.33,3.33} with ttl 10.00 leaves diff 0.01, and the first
		/// entry becomes 3.34.
		/// </summary>
		internal protected void MakeCorrection(decimal[] array, decimal ttl)
		{
			decimal maxval;
			StringBuilder log= new StringBuilder("Correction: ");
			decimal diff=ttl;

			for(int i=0; i<array.Length;i++)
			{
				diff-=array[i];
				log.Append(array[i]);
				log.Append(",");
			}

			diff=Round(diff);

			if(diff==0 || array.Length==0)
				return;

			Log.Line(5,"{0} to amount: {1} diff={2}",log,OutStr(ttl),OutStr(diff));

			// The maximum is recomputed on each pass. A positive step enlarges the same entry, so
			// it takes every step, while a negative step can move the next one to another entry.
			// diff is rounded to whole mde steps, so it reaches exactly 0.
			while(diff!=0)
			{
				maxval=0;
				for(int i=0; i<array.Length;i++)
				{
					if(Math.Abs(array[i])>maxval)
						maxval=Math.Abs(array[i]);
				}
				for(int i=0; i<array.Length;i++)
				{
					if(Math.Abs(array[i])==maxval)
					{
						if(diff>0)
						{
							array[i]+=mde;
							diff-=mde;
							break;
						}
						else
						{
							array[i]-=mde;
							diff+=mde;
							break;
						}
					}
				}
			}
		}

		public void CurrencyConversion(decimal rate)
		{
			decimal SiTotal=0;
			decimal SvcTotal=0;
			decimal DscTotal=0;
			decimal TaxTotal=0;

			foreach(decimal s in si)
				SiTotal+=s;
			foreach(decimal s in svci)
				SvcTotal+=s;
			foreach(decimal s in dsci)
				DscTotal+=s;
			foreach(decimal t in taxi)
				TaxTotal+=t;

			Log.Line(5, "before: pay={0}, si={1}, svc={2}, dsc={3}, tax={4}, prevpay={5}",
				OutStr(payttl), OutStr(SiTotal), OutStr(SvcTotal), OutStr(DscTotal), 
				OutStr(TaxTotal), OutStr(prevpay));

			// Totals are summed before scaling and rounded once, so they reflect the exact
			// converted amounts.
			payttl =Round(payttl*rate);
			prevpay=Round(prevpay*rate);

			SiTotal =Round(SiTotal *rate);
			SvcTotal=Round(SvcTotal*rate);
			DscTotal=Round(DscTotal*rate);
			TaxTotal=Round(TaxTotal*rate);

			Log.Line(5, "after:  pay={0}, si={1}, svc={2}, dsc={3}, tax={4}, prevpay={5}",
				OutStr(payttl), OutStr(SiTotal), OutStr(SvcTotal), OutStr(DscTotal), 
				OutStr(TaxTotal), OutStr(prevpay));

			// Item total is re-derived so the parts add up to the converted payment. E.g. pay 118,
			// service 10, discount -5 gives 113, and with add-on tax 18 it gives 95.
			decimal SiToFix = payttl-SvcTotal-DscTotal;
			Log.Line(5, "si expected={0}, addon tax={1}", OutStr(SiToFix), addontax);
			if(addontax)
				SiToFix-=TaxTotal;
			if(SiTotal!= SiToFix)
			{
				SiTotal = SiToFix;
				Log.Line(5, "si corrected={0}", OutStr(SiTotal));
			}

			// Items rounded one by one can drift from their totals; MakeCorrection below absorbs
			// the drift.
			for(int i=0;i<si.Length;i++)
				si[i]=Round(si[i]*rate);
			for(int i=0;i<dsci.Length;i++)
				dsci[i]=Round(dsci[i]*rate);
			for(int i=0;i<svci.Length;i++)
				svci[i]=Round(svci[i]*rate);
			for(int i=0;i<taxi.Length;i++)
				taxi[i]=Round(taxi[i]*rate);

			MakeCorrection(si,SiTotal);
			MakeCorrection(svci,SvcTotal);
			MakeCorrection(dsci,DscTotal);
			MakeCorrection(taxi,TaxTotal);

			UpdatePmsFields();
		}
	}
}
