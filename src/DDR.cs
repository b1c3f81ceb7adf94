using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Threading;

namespace DDR
{
	/// <summary>
	/// Signature for calls marshalled by ControlInvoker; the whole argument array arrives as a
	/// single parameter.
	/// </summary>
	public delegate void MethodCallInvoker(object[] arguments);

	/// <summary>
	/// Runs delegates on the thread that owns the wrapped control by queueing each call and having
	/// Control.Invoke run ControlInvoke, which takes the next queued call.
	/// </summary>
	public class ControlInvoker {
		private Control control;
		/// <summary>
		/// Pending calls in FIFO order; each Invoke adds one entry and each ControlInvoke removes
		/// one, which keeps the two paired.
		/// </summary>
		Queue argumentInvokeList = new Queue();

		public ControlInvoker( Control control )
		{
			this.control = control;
		}

		/// <summary>
		/// Control.Invoke blocks until ControlInvoke has run on the control's thread, so the queued
		/// call has finished when this returns. Errors from queueing or from Control.Invoke are
		/// rethrown, but exceptions raised by the delegate itself are caught in ControlInvoke and
		/// never reach this caller.
		/// </summary>
		public void Invoke( MethodCallInvoker invoker, params object[] arguments )
		{
			try {
				argumentInvokeList.Enqueue( new MethodCall(invoker, arguments) );
				control.Invoke( new EventHandler(ControlInvoke) );
            }
			catch( Exception ex ) 
			{
				throw ex;
			}
		}

		/// <summary>
		/// Pairs a delegate with its arguments so both travel through the queue as one item.
		/// </summary>
		private class MethodCall {
			public MethodCallInvoker invoker;
			public object [] arguments;

			public MethodCall( MethodCallInvoker invoker, object [] arguments ) {
				this.invoker = invoker;
				this.arguments = arguments;
			}
		}

		/// <summary>
		/// Runs on the control's thread: dequeues the oldest pending call and invokes it with its
		/// arguments. Any exception, including one from an empty queue, is swallowed.
		/// </summary>
		private void ControlInvoke( object sender, EventArgs e )
		{
			try {
				MethodCall methodCall = (MethodCall)argumentInvokeList.Dequeue();
				methodCall.invoker( methodCall.arguments );
			}
			catch {
			}
		}
	}

    public class DDR : System.Windows.Forms.Form
    {
		public static GameEngine theGameEngine;
		public static DDR ddr;        
		public ManualResetEvent mrs;

		public SystemExit sExt;
		private Bitmap btmp;
		/// <summary>
		/// Has the RefreshScreen shape so it can be held in rfscrn; Refresh invalidates the form
		/// and paints it at once, which runs OnPaint.
		/// </summary>
		public void RepaintScreen(object[] obj)
		{
			this.Refresh();
		}

		/// <summary>
		/// Classifies the primary screen by width divided by height: below 0.8 is Portrait, above
		/// 1.3 is Landscape, anything else is Simple. For example 240x320 gives 0.75 (Portrait),
		/// 320x240 gives 1.33 (Landscape) and 240x240 gives 1.0 (Simple). It also sets the static
		/// bPotrait, which DDR_Resize compares with bLastMode.
		/// </summary>
		public static DisplayMode GetDisplayMode()
		{
			Rectangle rc			= Screen.PrimaryScreen.Bounds;
			DisplayMode displayMode = DisplayMode.Simple;
			float nRatio			= (float)rc.Width/rc.Height;

			if (nRatio < 0.8f)
				displayMode = DisplayMode.Portrait;
			else if(nRatio > 1.3f)
				displayMode = DisplayMode.Landscape;
			else
				displayMode = DisplayMode.Simple;

			if (displayMode == DisplayMode.Portrait)
				bPotrait = true;
			else
				bPotrait = false;
            
			return displayMode;
		}

		/// <summary>
		/// Chooses StartGame or StartGameTimer in Main, and makes OnPaint re-enable the engine's
		/// timer at a 50 ms interval.
		/// </summary>
		public bool bTimerOn= false;
		
        /// <summary>
        /// Screen-sized off-screen bitmap, created on the first double-buffered paint and recreated
        /// in DDR_Resize; isBackbuffer records whether it and clientDC currently exist.
        /// </summary>
        private Bitmap BackBuffer = null;
		private Bitmap Tempbuffer=null;

 		private bool isBackbuffer = false;
 		private bool firstKey = true;

        public bool bAppGameDeactivated=false;//Flag to indicate game deactivation due to events like rotation,calls or alert boxes

        /// <summary>
        /// Set by OnKeyDown and cleared by DDR_KeyUp; while it is set, the key-up is marked handled
        /// and not processed again, so a key seen by both handlers reaches the engine once.
        /// </summary>
        private bool softKeyPressed=false;

        public enum DisplayMode
		{
			Portrait,
			Landscape,
			Simple
		}

        public delegate void RefreshScreen(object[] obj);
        public delegate void SystemExit(object[] obj);
        /// <summary>
        /// Graphics for the window itself, made with CreateGraphics; the double-buffered paint
        /// copies BackBuffer onto it rather than onto the paint event's Graphics.
        /// </summary>
        public static Graphics clientDC=null;


        /// <summary>
        /// Milliseconds from StateEngine.CurrentTimeMillis at the last key event, seeded in Main
        /// before the game starts.
        /// </summary>
        public long lastPressedTime = 0;

        /// <summary>
        /// When true, OnPaint copies the back buffer to the window; when false, it frees the buffer
        /// and has the engine paint straight onto the event's Graphics.
        /// </summary>
        public static bool doubleBuffered=true;
        /// <summary>
        /// Menu index most recently chosen by a tap in OnMouseDown.
        /// </summary>
        public static int nLastItemSelected=0;

        public static bool bPotrait=false;
        /// <summary>
        /// Orientation saved in OnDeactivate; DDR_Resize compares the measured orientation with it.
        /// </summary>
        public static bool bLastMode=false;
        public static bool bModeChanged=false;
		/// <summary>
		/// Graphics over BackBuffer while double-buffered, or the last paint event's Graphics after
		/// a non-buffered paint.
		/// </summary>
		public static Graphics ddrGraphics;

		public static Rectangle rLastRegion;

		/// <summary>
		/// GetDisplayMode runs first so bPotrait is set before Main builds the engine; rfscrn and
		/// sExt wrap RepaintScreen and SysExt as delegates, and a null Menu removes the menu bar.
		/// </summary>
		public DDR ()
        {
			GetDisplayMode();
			InitializeComponent();

			rfscrn = new RefreshScreen(RepaintScreen);
			
			mrs	= new System.Threading.ManualResetEvent(false);
			sExt = new DDR.SystemExit(SysExt);
			this.Menu = null;
            
		}         
        

        protected override void Dispose(bool disposing)
        {
			
            base.Dispose(disposing);
        }        

        public RefreshScreen rfscrn;
		
		/// <summary>
		/// Starts at 176x220 but maximized. Only Resize and KeyUp are hooked as events; key-down,
		/// painting, taps and activation go through overrides.
		/// </summary>
		private void InitializeComponent()
        {
			this.ClientSize = new System.Drawing.Size(176, 220);
            this.Text = "DDR";
            this.WindowState = FormWindowState.Maximized;
            this.Resize += new EventHandler(DDR_Resize);
            this.KeyUp += new KeyEventHandler(DDR_KeyUp); 
        }

        private DateTime previousTime;

		/// <summary>
		/// The form must exist before GameEngine, which takes it, and the game is started before
		/// Application.Run enters the message loop. Any exception during setup shows the
		/// errInstanceNotCreated message, and Main returns without running the window.
		/// </summary>
		static void Main()
		{            
			try
			{
				ddr = new DDR();
				theGameEngine = new GameEngine(ddr);
				ddr.lastPressedTime = StateEngine.CurrentTimeMillis();
				if (!ddr.bTimerOn)
					theGameEngine.StartGame();
				else
					theGameEngine.StartGameTimer();
			
				if(ddr != null)
					Application.Run(ddr);									
			}
			catch(Exception e)
			{
				ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errInstanceNotCreated);
			}
		}
        /// <summary>
        /// Has the SystemExit shape so it can be called through sExt. It frees the window Graphics
        /// and the back buffer, lets the engine clean up, processes pending messages, then asks the
        /// message loop to end.
        /// </summary>
        public void SysExt(object[] obj)
        {
            if(clientDC != null)
				clientDC.Dispose();
			if(BackBuffer != null)
				BackBuffer.Dispose();
			theGameEngine.Cleanup();
			Application.DoEvents();
			Application.Exit();
		}
        
		/// <summary>
		/// bFrameBlocked suppresses one activation change: while it is set, the engine's waiting
		/// and redraw flags are left alone. The flag is cleared either way, so only one event is
		/// skipped.
		/// </summary>
		protected override void OnActivated(EventArgs e)
		{
			if(!theGameEngine.bFrameBlocked) 
			{
				theGameEngine.bIsWaiting = false;
				StateEngine.bRedrawSoftKeys  = true;
				StateEngine.bHideNotifySignalled = false;
			}

			theGameEngine.bFrameBlocked = false;
			base.OnActivated (e);
		}

		/// <summary>
		/// Saves the orientation at this moment in bLastMode so DDR_Resize can tell a real rotation
		/// from a resize caused by losing focus; unless blocked, it raises the hide flag and pauses
		/// the engine.
		/// </summary>
		protected override void OnDeactivate(EventArgs e)
		{
			bAppGameDeactivated=true;
            bLastMode=bPotrait;
			if(!theGameEngine.bFrameBlocked) 
			{
				StateEngine.bHideNotifySignalled = true;
				theGameEngine.Pause();
			}
			theGameEngine.bFrameBlocked = false;
			base.OnDeactivate (e);
		}

		/// <summary>
		/// Sets softKeyPressed so the matching key-up is dropped. The cheat-code sequence gets the
		/// raw key code until it times out, while the engine gets the remapped code.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{	
			softKeyPressed = true;
			DateTime currTime = DateTime.Now;
			previousTime = currTime;
			lastPressedTime = StateEngine.CurrentTimeMillis();
			this.firstKey = false;
			
			if(!theGameEngine.bHasCheatCodeTimedOut) 
				theGameEngine.AddKeyToCheatCodeSequence((int)e.KeyCode);

			try 
			{
				switch(e.KeyCode) 
				{
					case Keys.W:
						theGameEngine.SetKeyCollection((int)Keys.D2);
						theGameEngine.SetLastPressedKey((int)Keys.D2);
					break;

					case Keys.R:
						theGameEngine.SetKeyCollection((int)Keys.D4);
						theGameEngine.SetLastPressedKey((int)Keys.D4);
					break;

					case Keys.Y:
						theGameEngine.SetKeyCollection((int)Keys.D6);
						theGameEngine.SetLastPressedKey((int)Keys.D6);
					break;

                    case Keys.I:
						theGameEngine.SetKeyCollection((int)Keys.D8);
						theGameEngine.SetLastPressedKey((int)Keys.D8);
					break;

					case Keys.T:
						theGameEngine.SetKeyCollection((int)Keys.D5);
						theGameEngine.SetLastPressedKey((int)Keys.D5);
					break;

					default :
						theGameEngine.SetKeyCollection((int)e.KeyCode);
						theGameEngine.SetLastPressedKey((int)e.KeyCode);
					break;
				}

				// F1 and F2 trigger the left and right soft-key handlers after the key itself has
				// been recorded; other keys only refresh previousTime. Exceptions from the engine
				// calls are swallowed.
				switch(e.KeyCode) 				
				{

					case Keys.F1:	
						theGameEngine.OnLSKPressed();
					break;

					case Keys.F2:
						theGameEngine.OnRSKPressed();
					break;
					
					default:
						previousTime = DateTime.Now;						
					break;
				}
			}
			catch(Exception ex) 
			{
			}				
		}


        /// <summary>
        /// Left empty so the window is not filled with the background colour before each paint,
        /// which would otherwise show between the erase and the draw.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
		}

        /// <summary>
        /// Double-buffered path: the first paint creates clientDC, a screen-sized BackBuffer and
        /// ddrGraphics over it, and every paint then copies the buffer to the window at 0,0. The
        /// engine is not asked to draw here. Exceptions on this path are swallowed.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
          if(doubleBuffered == true)
          {               
                try
                {
                if(isBackbuffer == false)
				{
					clientDC = CreateGraphics();
					BackBuffer = new Bitmap(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
					ddrGraphics = Graphics.FromImage(BackBuffer);
					isBackbuffer = true;
				}
                    clientDC.DrawImage(BackBuffer, 0,0);
                
                    // Overlays the elapsed time stored by PerfLog, in red, in a 100x50 box at
                    // 100,5.
                    if(DebugDisplay != null)
						using(Font debugFont = new Font("",12))
						using(SolidBrush debugBrush = new SolidBrush(Color.Red))
							e.Graphics.DrawString(DebugDisplay,debugFont,debugBrush,new Rectangle(100,5,100,50));
					
					if(bTimerOn)
                    {
						theGameEngine.gameTimer.Interval=50;
                        theGameEngine.gameTimer.Enabled=true;
                    }
                    
                
                }
                catch(Exception ex1)
                {
                }
                            
                            }                            
                            else
                        {
                            // Non-buffered path: frees the window Graphics and the buffer, has the
                            // engine paint directly onto e.Graphics, and clears isBackbuffer so
                            // switching back to double buffering rebuilds them.
                            if(clientDC != null)
						clientDC.Dispose();
					if(BackBuffer != null)
						BackBuffer.Dispose();

            		ddrGraphics = e.Graphics;
					theGameEngine.PaintState(ddrGraphics);
		          isBackbuffer = false;

				}

				
            }


        private long PerfCounter;
      	private string DebugDisplay;
      	/// <summary>
      	/// PerfStart stores TickCount; PerfLog(true) then stores the elapsed milliseconds as text
      	/// for OnPaint. For example, a start at 1000 and a log at 1016 display 16.
      	/// </summary>
      	public void PerfStart()
      	{
      		PerfCounter=System.Environment.TickCount ;
	     }

    		public void PerfLog(bool display)
        {
            if (display)
            DebugDisplay = (System.Environment.TickCount - PerfCounter).ToString();
				}



        /// <summary>
        /// Holds the form's lock for the whole rebuild. GetDisplayMode refreshes bPotrait; if it
        /// differs from bLastMode the deactivation flag is cleared. If the flag is still set, the
        /// orientation matches the one at deactivation and the resize is ignored.
        /// </summary>
        private void DDR_Resize(object sender, EventArgs e)
        {
        	lock(this)
			{
				GetDisplayMode();
				if(bPotrait != bLastMode)
                {
                    bAppGameDeactivated=false;
                }

                if(bAppGameDeactivated == true)
                {
                    return;
                }
                // From here until the flip near the end, bPotrait holds the opposite of the
                // orientation just measured, so the branch below runs on that inverted value.
                bPotrait=!bPotrait;

                StateEngine.bQueueRedrawAll=true;
                StateEngine.bQueueRedrawMenu=true;
                StateEngine.bRedrawAll = true;
                StateEngine.bRedrawMenu = true;
                StateEngine.bRedrawSoftKeys=true;
                theGameEngine.bRedraw = true;
				
                // The global screen size is updated before the engine's metrics and state are
                // re-initialised below.
                GlobalConstants.SCREEN_WIDTH=Screen.PrimaryScreen.Bounds.Width;
                GlobalConstants.SCREEN_HEIGHT=Screen.PrimaryScreen.Bounds.Height;
                
				int nArrowHeight=0;
				// Only when a back buffer exists is it replaced, together with its Graphics, at
				// the new screen size.
				if(isBackbuffer == true)
				{
                    if(BackBuffer!=null)
                    {
                        BackBuffer.Dispose();
                        BackBuffer=null;
                    }

                    if(ddrGraphics!=null)
                    {
                        ddrGraphics.Dispose();
                        ddrGraphics = null;
                    }
                    
                    BackBuffer = new Bitmap(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
					ddrGraphics = Graphics.FromImage(BackBuffer);

					// The window's graphics keeps the size it was made with: make it anew
					clientDC.Dispose();
					clientDC = CreateGraphics();
				}
                theGameEngine.InitRendererMetrics();
				// State 22 is switched to state 14 before InitState runs.
				if(theGameEngine.nCurrentState == 22)
					theGameEngine.ChangeState(14,true);
				theGameEngine.InitState();
                nArrowHeight=0;
				if(bPotrait)
				{

				// This branch caps the drawing area at 240x320. In states 14 and 19 to 22, the
				// clip region starts at the buffer's clip origin and its height is width minus 35;
				// a width of 240 gives 205.
				theGameEngine.nDbWidth=Math.Min(GlobalConstants.SCREEN_WIDTH,240);
                theGameEngine.nDbHeight=Math.Min(GlobalConstants.SCREEN_HEIGHT,320);
						 if(ddrGraphics != null)
								 if (theGameEngine.nCurrentState >= 19 && theGameEngine.nCurrentState <= 22 
									 || theGameEngine.nCurrentState == 14)
								 {
									 GlobalConstants.ARROW_START_OFFSET = -35;
									 nArrowHeight = theGameEngine.nDbWidth + GlobalConstants.ARROW_START_OFFSET;
									 theGameEngine.regclip=new Region(new Rectangle(Convert.ToInt32(ddrGraphics.ClipBounds.X),Convert.ToInt32(ddrGraphics.ClipBounds.Y),theGameEngine.nDbWidth,nArrowHeight));
								 
							}
				}
				else 
				{
				// This branch caps the drawing area at 320x240. In the same states, the clip
				// height is height plus 5; a height of 240 gives 245.
				theGameEngine.nDbWidth=Math.Min(GlobalConstants.SCREEN_WIDTH,320);
                theGameEngine.nDbHeight=Math.Min(GlobalConstants.SCREEN_HEIGHT,240);
				if(ddrGraphics != null)
					if (theGameEngine.nCurrentState >= 19 && theGameEngine.nCurrentState <= 22 
						|| theGameEngine.nCurrentState == 14)
					{
							GlobalConstants.ARROW_START_OFFSET = 5;
							nArrowHeight = theGameEngine.nDbHeight + GlobalConstants.ARROW_START_OFFSET;
							theGameEngine.regclip=new Region(new Rectangle(Convert.ToInt32(ddrGraphics.ClipBounds.X),Convert.ToInt32(ddrGraphics.ClipBounds.Y),theGameEngine.nDbWidth,nArrowHeight));
					}
				}
				// Restores bPotrait to the measured orientation.
				bPotrait=!bPotrait;
				bModeChanged=false;
			}
		}


        /// <summary>
        /// If OnKeyDown already handled this key, the release is marked handled and the flag
        /// cleared. Otherwise the key goes through the same cheat-code, remapping and soft-key
        /// steps as OnKeyDown, so a key whose key-down never arrived still reaches the engine.
        /// </summary>
        private void DDR_KeyUp(object sender, KeyEventArgs e)
        {
			if(softKeyPressed == true)
			{
				e.Handled = true;
				softKeyPressed = false;
				return;
			}
			
			DateTime currTime = DateTime.Now;
			previousTime = currTime;
			lastPressedTime = StateEngine.CurrentTimeMillis();
			this.firstKey = false;
			
			if(!theGameEngine.bHasCheatCodeTimedOut) 
				theGameEngine.AddKeyToCheatCodeSequence((int)e.KeyCode);

			try 
			{
				switch(e.KeyCode) 
				{
					case Keys.W:
						theGameEngine.SetKeyCollection((int)Keys.D2);
						theGameEngine.SetLastPressedKey((int)Keys.D2);
					break;

					case Keys.R:
						theGameEngine.SetKeyCollection((int)Keys.D4);
						theGameEngine.SetLastPressedKey((int)Keys.D4);
					break;

					case Keys.Y:
						theGameEngine.SetKeyCollection((int)Keys.D6);
						theGameEngine.SetLastPressedKey((int)Keys.D6);
					break;

					case Keys.I:
						theGameEngine.SetKeyCollection((int)Keys.D8);
						theGameEngine.SetLastPressedKey((int)Keys.D8);
					break;

					case Keys.T:
						theGameEngine.SetKeyCollection((int)Keys.D5);
						theGameEngine.SetLastPressedKey((int)Keys.D5);
					break;

					default :
						theGameEngine.SetKeyCollection((int)e.KeyCode);
						theGameEngine.SetLastPressedKey((int)e.KeyCode);
					break;
				}

				switch(e.KeyCode) 				
				{

					case Keys.F1:	
						theGameEngine.OnLSKPressed();
					break;

					case Keys.F2:
						theGameEngine.OnRSKPressed();
					break;
					
					default:
						previousTime = DateTime.Now;						
					break;
				}
			}
			catch(Exception ex) 
			{
			}				
            softKeyPressed = false;
        }

        /// <summary>
        /// Tests the left-arrow box first, then the right-arrow box, then the menu. The left box
        /// spans x from FIRST_INDEX to THIRD_INDEX and y from FOURTH_INDEX to SIXTHINDEX; the right
        /// box tests x with those two bounds in the opposite order.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            int clickX = e.X;
            int clickY = e.Y;
			if(clickX >= theGameEngine.nLArrowDimension[StateEngine.FIRST_INDEX] 
			  && clickX <= theGameEngine.nLArrowDimension[StateEngine.THIRD_INDEX] 
			  && clickY >= theGameEngine.nLArrowDimension[StateEngine.FOURTH_INDEX]
			  && clickY <= theGameEngine.nLArrowDimension[StateEngine.SIXTHINDEX])
			{
				theGameEngine.SetKeyCollection((int)Keys.Left);
				theGameEngine.SetLastPressedKey((int)Keys.Left);
				return;
			}

			if(clickX <= theGameEngine.nRArrowDimension[StateEngine.FIRST_INDEX] 
			  && clickX >= theGameEngine.nRArrowDimension[StateEngine.THIRD_INDEX] 
			  && clickY >= theGameEngine.nRArrowDimension[StateEngine.FOURTH_INDEX]
			  && clickY <= theGameEngine.nRArrowDimension[StateEngine.SIXTHINDEX])
			{
				theGameEngine.SetKeyCollection((int)Keys.Right);
				theGameEngine.SetLastPressedKey((int)Keys.Right);
				return;
			}

            int startX=0;
            int endX=0;
            int fontGap=StateEngine.ZERO;
   			// Vertical offset of 30 in portrait and -5 otherwise, applied only in state 14.
   			int nGap=30;

    		  if(!bPotrait)
            	nGap=-5;
            
            // Centres the used menu area inside the window area; for example, nMenuDY 40, window
            // 200 and used area 150 give 40 + 25 = 65.
            int nMenuStartY=theGameEngine.nMenuDY+((theGameEngine.nMenuWindowArea - theGameEngine.nMenuAbsoluteArea)/2);
            int nTempScrollDistance=theGameEngine.nMenuScrollDistance;
           
            // Horizontal hit range by menu type: scroll boxes are centred on the menu width,
            // bottom boxes start at nStartx, and plain lists span the whole menu width with rows
            // one font height tall.
            if(theGameEngine.nMenuType == (int)CurrentMenuScrollState.MENUSCROLLSTATE_SCROLLBOXES)
            {
            	startX = theGameEngine.nMenuDX+theGameEngine.nMenuWidth/2-theGameEngine.maxTitleBoxWidth/2;
            	endX=startX+theGameEngine.maxTitleBoxWidth;
           	}
           	else if(theGameEngine.nMenuType == (int)CurrentMenuScrollState.MENUSCROLLSTATE_BOTTOMBOXES)
           	{
            	startX=theGameEngine.nStartx;
            	endX = startX + theGameEngine.nWidthMenuItem;
  			}
            else
            {
            	nTempScrollDistance=theGameEngine.bitmapFont.GetFontHeight();
                startX=theGameEngine.nMenuDX;
                endX=startX+theGameEngine.nMenuWidth;
            }
            		
			int yRight=nTempScrollDistance+nMenuStartY;           		
            int lastIndex=-1;
            int nItemCount=theGameEngine.nMenuScrollLength;

            int nMenuEndY=StateEngine.ZERO;            
           	if(theGameEngine.nMenuType == (int)CurrentMenuScrollState.MENUSCROLLSTATE_SCROLLBOXES)
           	{
            	nMenuStartY=theGameEngine.nSStartY;
            	yRight=nTempScrollDistance+nMenuStartY;
            	nMenuEndY=theGameEngine.nSEndY;
           	} 

            if(theGameEngine.nCurrentState == 14)
            {
            	nMenuStartY+=nGap;
            	yRight=nTempScrollDistance+nMenuStartY;
           	}

            // For plain lists, rows are one font height tall, separated by a gap of |scroll
            // distance - font height|; a distance of 20 and a font of 14 give 14-pixel rows with
            // 6-pixel gaps.
            if(theGameEngine.nMenuType != (int)CurrentMenuScrollState.MENUSCROLLSTATE_SCROLLBOXES && theGameEngine.nMenuType != (int)CurrentMenuScrollState.MENUSCROLLSTATE_BOTTOMBOXES)
            {
                nTempScrollDistance=theGameEngine.bitmapFont.GetFontHeight();
                fontGap=Math.Abs(theGameEngine.nMenuScrollDistance-nTempScrollDistance);
              	yRight=nMenuStartY+nTempScrollDistance;
            }
            
            // This end replaces the one taken from nSEndY for scroll boxes: (nMenuScrollLength +
            // ONE_VALUE) rows of nMenuScrollDistance each.
            nMenuEndY = nMenuStartY+((theGameEngine.nMenuScrollLength+StateEngine.ONE_VALUE)*theGameEngine.nMenuScrollDistance);

            // An active dialog overrides the menu geometry with two items in font-height rows
            // starting at the confirmation origin.
            if(theGameEngine.bIsDialogActive)
            {
      					nItemCount=2;
	            	nTempScrollDistance=theGameEngine.bitmapFont.GetFontHeight();
                startX = theGameEngine.nStartXConfirmation;
              	endX=startX+theGameEngine.nWidthConfirmation[StateEngine.ZERO];
              	nMenuStartY = theGameEngine.nStartYConfirmation;
              	yRight=nMenuStartY+nTempScrollDistance;
              	nMenuEndY=nMenuStartY+(nTempScrollDistance*(nItemCount+StateEngine.ONE_VALUE));
            }

            // Walks the rows from top to bottom. A click inside a gap sets lastIndex negative and
            // stops, and a click inside a row stops with that row's index. Example: start 65, row
            // 14, gap 6: the first pass checks 65 to 79, then the start moves to 85 and the row
            // end to 99, so a click at y 90 gives index 1.
            if(clickX >= startX && clickX < endX && clickY > nMenuStartY && clickY < nMenuEndY)
            {
            	for(int i=StateEngine.ZERO;i<=nItemCount && yRight<=nMenuEndY;i++)
              {
                if(clickY > nMenuEndY)
                {
                    break;
            		}
							
            		if((clickY > yRight) && (clickY < (yRight + fontGap)))
    					{
                		lastIndex=-StateEngine.ONE_VALUE;
                		break;
            		}
            		++lastIndex;
            		if(clickY >= nMenuStartY && clickY <= yRight)
            		break;

            		nMenuStartY=yRight + fontGap;
            		yRight+=nTempScrollDistance + fontGap;
            	}
            	
            	// Rejects gaps and, for plain lists, clicks to the right of the chosen item's
            	// width in nMenuItemWidths.
            	if((lastIndex < StateEngine.ZERO)|| (theGameEngine.nMenuType != (int)CurrentMenuScrollState.MENUSCROLLSTATE_SCROLLBOXES && theGameEngine.nMenuType != (int)CurrentMenuScrollState.MENUSCROLLSTATE_BOTTOMBOXES 
					&& clickX > theGameEngine.nMenuItemWidths[lastIndex]))
                return;
                

					// A hit is delivered as Enter. In state 6 or during a dialog, index ONE_VALUE
					// only sets nDialogSelectionIndex and leaves the current menu item unchanged.
					theGameEngine.SetKeyCollection((int)Keys.Enter);
					theGameEngine.SetLastPressedKey((int)Keys.Enter);

					if(theGameEngine.nCurrentState == 6 || theGameEngine.bIsDialogActive == true)
					{
						if (lastIndex == StateEngine.ONE_VALUE)
						{
							theGameEngine.nDialogSelectionIndex = StateEngine.ONE_VALUE;                    
							return;
						}
					}
              
				    // Remembers the previous item, then selects the tapped one; box menus also
				    // clear bArrayFilled.
				    StateEngine.nOldMenuItem = StateEngine.nCurrentMenuItem;

				    nLastItemSelected=StateEngine.nCurrentMenuItem = lastIndex;

               	if(theGameEngine.nMenuType == (int)CurrentMenuScrollState.MENUSCROLLSTATE_SCROLLBOXES || theGameEngine.nMenuType == (int)CurrentMenuScrollState.MENUSCROLLSTATE_BOTTOMBOXES)
				    theGameEngine.bArrayFilled=false;
            }
        }
    }
    
    #region ErrorHandler

	/// <summary>
	/// Maps error codes to modal message boxes. errNoError and errOther show nothing, and
	/// errInstanceNotCreated and errSystemError share a text. Showing the message never exits;
	/// callers decide that.
	/// </summary>
	public class ErrorHandler
	{
		//Error codes 
		public enum EErrCode
		{
			errNoError = 0, 
			errNoMemory = 1,
			errLowSpace = 2,
			errResNotFound = 3,
			errLicenseExpired = 4,
			errInstanceNotCreated = 5,
			errFileOperation = 6,
			errFileNotFound = 7,
            errCreateStream = 8,
            errSystemError = 9,
			errOther = 10
	 
		}
		//Displays the appropriate message for the error code.
		public static void DisplayErrorMsg(EErrCode eErrorCode)
		{
			switch (eErrorCode)
			{
				case EErrCode.errNoMemory: 
					MessageBox.Show("Low Memory \n  The system is low on memory. Application will not be run further. Press OK key to exit."); 
					break;
				case EErrCode.errLowSpace: 
					MessageBox.Show("Low Space \n The system is low on Space.Application will not be run further. Press OK key to exit."); 
					break;
				case EErrCode.errInstanceNotCreated: 
					MessageBox.Show("System Error \nApplication error has occured.\nPress OK to exit.");
					break;
				case EErrCode.errFileOperation: 
					MessageBox.Show("File Error \nError in file operations. \nPress OK to exit"); 
					break;
				case EErrCode.errFileNotFound: 
					MessageBox.Show("Could not find file.\nPress OK to exit."); 
					break;
				case EErrCode.errResNotFound: 
					MessageBox.Show("Resource Not Found \nThe System has missing resource or resource has been corrupted. Application will now exit. Press OK to Exit."); 
					break;
                case EErrCode.errCreateStream: 
					MessageBox.Show("System Error \nUnable to create stream.\nPress OK to exit"); 
					break;
                case EErrCode.errLicenseExpired:
					MessageBox.Show(" License Expired \nPlease renew the license");
					break;
				case EErrCode.errSystemError:
                    MessageBox.Show("System Error \nApplication error has occured.\nPress OK to exit."); 
					break;
				default: 
					break;
										
			}


		}
	}

    #endregion
}
