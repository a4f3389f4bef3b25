/*
 * Provides three WPF pieces for a mapping editor: a row header that shows a number with up and
 * down buttons, an expression cell with a text box and three buttons, and a validation rule for
 * expression syntax. Both controls find their enclosing MarkplexGetMapping through
 * dtowpf.GetParentOfType and hand the actual work to it: moving rows, inserting fields, checking
 * expressions and help. The validation rule reuses the mapping's DOES interpreter. It declares
 * each response element as a variable, then evaluates or executes the bound expression text and
 * turns any interpreter error into a failed ValidationResult.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Data;

using DOESHelp;
using CaldeVio;
using DTOData;
using MarkplexLib;
using MarkplexData;
using WPFClasses;

namespace SelnoVex
{
	//----------------------------------------------
	//
	// Get Dictionary/Common Mapping Definition Row
	//
	//----------------------------------------------
	public class MarkplexGetMappingRowControl : StackPanel
	{
		/// <summary>
		/// Backed by NoProperty, which is registered to bind two-way by default, so a binding on No
		/// also writes back to its source.
		/// </summary>
		public int      No                                     //  No
						{ 
							get { return (int)GetValue(NoProperty);} 
							set { SetValue(NoProperty,value);} 
						}

		/// <summary>
		/// Shows No through a binding whose Source is this row control.
		/// </summary>
		public DTOLabel lbNo             = new DTOLabel { VerticalAlignment = VerticalAlignment.Center};
		public DTOImageButton CMUp	     = new DTOImageButton("pack://application:,,,/MarkplexLib;component/Images/Up.png");
		public DTOImageButton CMDown     = new DTOImageButton("pack://application:,,,/MarkplexLib;component/Images/Down.png");

		public MarkplexGetMappingRowControl()
		{
			// The row lays out horizontally: the number label first, then a vertical stack with Up
			// above Down.
			Orientation = Orientation.Horizontal;

			Children.Add(lbNo);
			//
			//                 Command buttons
			//
			StackPanel cmd = new StackPanel();
			cmd.Children.Add(CMUp);
			cmd.Children.Add(CMDown);
			Children.Add(cmd);
			//
			//                      Define Bindings
			//
			lbNo.SetBinding (Label.ContentProperty,new Binding { Path = new PropertyPath("No"), Source=this});
			//
			//                      Visual settings
			//
			this.VerticalAlignment   = System.Windows.VerticalAlignment.Center;
			this.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
			//
			//                      Event handlers
			//
			CMUp.Click += (object s,RoutedEventArgs a) =>
			{
				// A row that is not inside a MarkplexGetMapping ignores the click; otherwise the
				// mapping is asked to move this row.
				FrameworkElement p = dtowpf.GetParentOfType(this,typeof(MarkplexGetMapping));
				if (p == null) return;
				((MarkplexGetMapping)p).MoveRowUp(this);
			};
			
			CMDown.Click += (object s,RoutedEventArgs a) =>
			{
				// Same lookup as the Up button; only the mapping method called differs.
				FrameworkElement p = dtowpf.GetParentOfType(this,typeof(MarkplexGetMapping));
				if (p == null) return;
				((MarkplexGetMapping)p).MoveRowDown(this);
			};
			
		}

		//                      
		//          No dependency property
		//
		public static readonly DependencyProperty NoProperty = DependencyProperty.Register("No",typeof(int),typeof(MarkplexGetMappingRowControl),new FrameworkPropertyMetadata(0,FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
	}

	//----------------------------------------------
	//
	//     Expression Control
	//
	//----------------------------------------------
	public class MarkplexGetMappingExpression : WPF_UserControlGrid
	{
		/// <summary>
		/// Bound two-way to Expr.Text, so typing updates this property and setting the property
		/// replaces the text.
		/// </summary>
		public string Expression                                     //  Expression     
						{ 
							get { return (string)GetValue(ExpressionProperty);} 
							set { SetValue(ExpressionProperty,value);} 
						}

		/// <summary>
		/// Transparent and borderless so the cell looks like plain text until it gets focus;
		/// wrapping plus a 40 pixel minimum height leaves room for multiline expressions.
		/// </summary>
		public DTOTextBox Expr = new DTOTextBox { Background=new SolidColorBrush(Colors.Transparent)
			                                    , MinHeight=40 
												, VerticalAlignment=VerticalAlignment.Stretch
												, HorizontalAlignment=HorizontalAlignment.Stretch
												, BorderThickness= new Thickness(0)
												, Margin= new Thickness(0)
												, TextWrapping=TextWrapping.Wrap
												, VerticalContentAlignment=VerticalAlignment.Top
												};
		public DTOImageButton CMInsFld = new DTOImageButton("pack://application:,,,/MarkplexLib;component/Images/XSDElement.png") 
											{ Background=new SolidColorBrush(Color.FromArgb(255,255,255,200)),Height=17 
											         ,ToolTip="Insert Name of Element of Marketplace Responce ..."
											};
		public DTOImageButton CMTest    = new DTOImageButton("pack://application:,,,/MarkplexLib;component/Images/Test.png") 
											{Background=new SolidColorBrush(Color.FromArgb(255,255,255,200)),Height=17 
											         ,ToolTip = "Check syntax"
											};
		public DTOImageButton CMHelp   = new DTOImageButton("pack://application:,,,/MarkplexLib;component/Images/Help.png")
											{Background=new SolidColorBrush(Color.FromArgb(255,255,255,200)),Height=17 
											         ,ToolTip = "About expressions ..."
											};

		public MarkplexGetMappingExpression()
		{
			// The star column holds the text box and the fixed 17 pixel column holds the buttons,
			// matching their Height of 17.
			ColumnDefinitions.Add(new ColumnDefinition(){Width=new GridLength(1,GridUnitType.Star)});
			ColumnDefinitions.Add(new ColumnDefinition(){Width=new GridLength(17)});

			Children.Add(Expr);
			//
			//               Command buttons
			//
			StackPanel cmd = new StackPanel{VerticalAlignment=System.Windows.VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Left};
			cmd.Children.Add(CMInsFld);
			cmd.Children.Add(CMTest);
			cmd.Children.Add(CMHelp);
			Children.Add(cmd);

			// Expr is left in column 0, the default, so only the button stack needs an explicit
			// column.
			System.Windows.Controls.Grid.SetColumn(cmd,1);

			//
			//                      Define Bindings
			//
			Expr.SetBinding (TextBox.TextProperty,new Binding { Path = new PropertyPath("Expression"), Source=this, Mode=BindingMode.TwoWay });
			//
			//                      Visual settings
			//
			this.VerticalAlignment   = System.Windows.VerticalAlignment.Stretch;
			this.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;

            // The error template is replaced only when the application defines a
            // "validationTemplate" resource; otherwise WPF's default template stays.
            object o = Application.Current.Resources["validationTemplate"];
            if (o!=null)
            {
               Validation.SetErrorTemplate(this,(ControlTemplate)o);
            }
			//
			//                      Event handlers
			//
			Expr.Loaded += (object s,RoutedEventArgs a) =>
			{
			   // The required flags are set on Loaded rather than in the constructor.
			   dtoctrl.SetIsRequiredMsg(Expr,"Expression");
			   dtoctrl.SetIsRequired(Expr,true);
			};

			Expr.GotFocus += (object s,RoutedEventArgs a) =>
			{
				// The white background marks the cell being edited; LostFocus restores the
				// transparent look.
				Expr.Background=new SolidColorBrush(Colors.White);
			};

			Expr.LostFocus += (object s,RoutedEventArgs a) =>
			{
				Expr.Background = new SolidColorBrush(Colors.Transparent);
			};
			//
			//                   Insert Element
			//
			CMInsFld.Click += (object s,RoutedEventArgs a) =>
			{
				FrameworkElement p = dtowpf.GetParentOfType(this,typeof(MarkplexGetMapping));
				if (p == null) return;
				((MarkplexGetMapping)p).InsertFieldIntoExpression(this);
			};
			//
			//                   Check expression
			//
			CMTest.Click += (object s,RoutedEventArgs a) =>
			{
				FrameworkElement p0 = dtowpf.GetParentOfType(this,typeof(MarkplexGetMapping));         // Mapping definition
				if (p0 == null) return;
				MarkplexGetMapping p = (MarkplexGetMapping)p0;
				// ErrMessage is cleared before CheckExpression so that a message left from an
				// earlier check is not reported; any non-empty message afterwards is shown,
				// otherwise a success message.
				p.ErrMessage="";
				p.CheckExpression(this);
				if (p.ErrMessage != "")
				{
					MessageBox.Show(p.ErrMessage);
					return;
				}
				MessageBox.Show("Expression is valid.");
			};

			//
			//                   Help
			//
			CMHelp.Click += (object s,RoutedEventArgs a) =>
			{
				// The help button calls InsertMethod on the mapping.
				FrameworkElement p = dtowpf.GetParentOfType(this,typeof(MarkplexGetMapping));
				if (p == null) return;
				((MarkplexGetMapping)p).InsertMethod(this);
			};

		}

		//                      
		//          Expression dependency property
		//
		public static readonly DependencyProperty ExpressionProperty = DependencyProperty.Register("Expression",typeof(string),typeof(MarkplexGetMappingExpression)
			            ,new PropertyMetadata("",(DependencyObject s,DependencyPropertyChangedEventArgs a)=>
						                      {                       // notify main window that data is changed
												 // When Expression changes, any binding set on this
												 // control's Expression property pushes the new value
												 // to its source at once instead of waiting for its
												 // normal update trigger; with no binding, only the
												 // change notification is raised.
												 BindingExpression b = ((MarkplexGetMappingExpression)s).GetBindingExpression(MarkplexGetMappingExpression.ExpressionProperty); 
												 if (b !=null) b.UpdateSource();
												 ((MarkplexGetMappingExpression)s).NotifyPropertyChanged("Expression");
											    }
										 ));
	}

	//   ============================================================================================
	//                 
	//                          Validation Rule:  Expression Syntax
	//
	//   ============================================================================================
	public class MarkplexGetMappingExpression_Validation: ValidationRule
	{  
	    /// <summary>
	    /// value is a BindingExpression only when the rule runs at the UpdatedValue or
	    /// CommittedValue validation step; any other value, a target other than an expression cell,
	    /// or a cell outside a mapping skips the syntax check.
	    /// </summary>
	    public override ValidationResult Validate(Object value,System.Globalization.CultureInfo cultureInfo)
        {   
			if (value is BindingExpression)
			{
				BindingExpression b = (BindingExpression)value;

				if (b.Target != null && b.Target is MarkplexGetMappingExpression )
				{
					FrameworkElement p0 = dtowpf.GetParentOfType((MarkplexGetMappingExpression)b.Target,typeof(MarkplexGetMapping));         // Mapping definition
					if (p0 != null)
					{
	        			MarkplexGetMapping h = (MarkplexGetMapping)p0;
						
	        			// The binding's source object is cast to a column entity, whose Expression
	        			// already holds the updated text at this step.
	        			MarkplexGetMappingColumnEntity r = (MarkplexGetMappingColumnEntity)b.ResolvedSource;
	        			string                         p = b.ResolvedSourcePropertyName;

		        		// Only the Expression property is syntax-checked; other property names go
		        		// straight to clearing errors.
		        		if (p=="Expression")
						{
							// The interpreter is created and initialised once, then kept on the
							// mapping; on later runs Release("*") is called on it before the
							// elements are declared again.
							if (h.does==null) 
								{ h.does = new DOES.Does(); 
							 	  h.does.Init();
				             	}
							else
								h.does.Release("*");
					       
	                     	//  Response elements
						    foreach (MarkplexGetElementDescription c in h.GetEls())
							      h.does.Declare(c.Key.Replace(".","_"),c.GetBlank());

						   //  Look for ';' outside of strings (strings could be multiline)
						   bool isEval = true;
						   // A double quote toggles inquote, and a ';' outside quotes marks the
						   // text as statements. For example, A + ";" stays an evaluation because
						   // its ';' is inside quotes, while X = 1; Y = 2 is executed.
						   bool inquote = false;
						   for (int i=0; i < r.Expression.Length; i++)
						   {
							   if (r.Expression[i]=='\"')
							       inquote = !inquote;
							   else
							     if (r.Expression[i]==';' && !inquote) 
								 	{isEval=false;break;}
						   }

						   if (isEval)  
							h.does.Evaluate(r.Expression);
						   else
							h.does.Execute(r.Expression);
						   
					   	   // A non-empty trimmed error returns a failure prefixed with "Syntax
					   	   // error: ", before the buffered errors are cleared.
					   	   if 	  (h.does.ErrorMessage.Trim() != "") 
   					   	          	return new ValidationResult(false, "Syntax error: "+h.does.ErrorMessage);
		   				}
					}
					//  Clear buffered errors
  					dtowpf.RemObjErrors(b.Target, this, null);
				}
  			}
   
			// Every path that does not return a syntax error ends here as valid.
			return ValidationResult.ValidResult;
		}
	}

}
