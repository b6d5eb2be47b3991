/*
 * Builds the standard graph parts that exercise protocols place on their force and output graphs,
 * keyed by DefaultProtocolPart. Each helper creates one part and sets fixed colors and thickness.
 * It then hands ApplyBindings a map from part property name to a WPF binding, whose Source is the
 * view model, its GraphParams or ExerciseMetrics, or the protocol itself. Force, output and
 * ghost-car lines are always built; highlight and inroad parts are built only with a motor
 * controller, and they share one bool-to-visibility converter.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using Galroza.Data.GraphTypes;
using Galroza.GraphMode.Parts;
using Galroza.Model.Wpf;
using Galroza.Screens.ExerciseScreen.ViewModel;
using Galroza.Services.ForceCell.Statistics;
using Galroza.UI.Converters;
using Galroza.Util.Wpf.Extensions;

namespace Galroza.Screens.ExerciseScreen.Protocol
{
    internal static class DefaultProtocolParts
    {
        /// <summary>
        /// Returns four entries always and eight with a motor controller; without one, looking up a
        /// highlight or inroad key throws KeyNotFoundException from the indexer.
        /// </summary>
        internal static Dictionary<DefaultProtocolPart, GraphPartBase> Build(IExerciseViewModel viewModel, bool motorControllerEnabled, ProtocolBase protocol)
        {
            var partList = new Dictionary<DefaultProtocolPart, GraphPartBase>();

            // One converter instance serves every visibility binding built in this call.
            var visibilityConverter = BuildBoolToVisibilityConverter();

            // Both ghost-car lines share one color and differ only in the view-model collection
            // they bind to.
            partList[DefaultProtocolPart.GhostCarForce] = BuildGhostCarLine(viewModel, GalrozaColors.GhostCar, nameof(IExerciseViewModel.GhostCarForcePoints));
            // The regular force line's form depends on the same motorControllerEnabled flag as the
            // extra parts below.
            partList[DefaultProtocolPart.RegularForce] = BuildRegularForceLine(viewModel, motorControllerEnabled);

            partList[DefaultProtocolPart.GhostCarOutput] = BuildGhostCarLine(viewModel, GalrozaColors.GhostCar, nameof(IExerciseViewModel.GhostCarOutputPoints));
            partList[DefaultProtocolPart.RegularOutput] = BuildRegularOutputLine(viewModel, protocol);

            if (motorControllerEnabled)
            {
                // nameof yields just the final identifier, e.g. "ConcentricHighlightsVisible",
                // which is resolved against GraphParams as the binding source.
                partList[DefaultProtocolPart.ConcentricHighlights] = BuildMaxHighlights(
                    viewModel: viewModel,
                    visibilityConverter: visibilityConverter,
                    direction: Direction.Concentric,
                    color: GalrozaColors.Concentric,
                    visiblePropertyName: nameof(viewModel.GraphParams.ConcentricHighlightsVisible)
                );
                partList[DefaultProtocolPart.EccentricHighlights] = BuildMaxHighlights(
                    viewModel: viewModel,
                    visibilityConverter: visibilityConverter,
                    direction: Direction.Eccentric,
                    color: GalrozaColors.Eccentric,
                    visiblePropertyName: nameof(viewModel.GraphParams.EccentricHighlightsVisible)
                );

                // The name of the inroad sub-view-model is passed as a string and becomes the
                // front of each binding path, e.g. "ConcentricInroadViewModel.Point".
                partList[DefaultProtocolPart.ConcentricInroad] = BuildAutomaticInroadDisplay(
                    viewModel: viewModel,
                    visibilityConverter: visibilityConverter,
                    color: GalrozaColors.Concentric,
                    viewModelName: nameof(IExerciseViewModel.ConcentricInroadViewModel)
                );

                partList[DefaultProtocolPart.EccentricInroad] = BuildAutomaticInroadDisplay(
                    viewModel: viewModel,
                    visibilityConverter: visibilityConverter,
                    color: GalrozaColors.Eccentric,
                    viewModelName: nameof(IExerciseViewModel.EccentricInroadViewModel)
                );
            }

            // A new dictionary and new parts are created on each call, so separate calls never
            // share part instances.
            return partList;
        }

        /// <summary>
        /// Binds Point and Label to the sub-view-model's Point and DisplayedMax, and Visibility to
        /// two values run through the shared converter together. Because the paths are strings
        /// resolved at run time, a misspelt name still compiles; WPF reports a binding error in its
        /// trace output and the property keeps its default.
        /// </summary>
        private static AutomaticInroadDisplay BuildAutomaticInroadDisplay(IExerciseViewModel viewModel, BoolToVisibilityConverter visibilityConverter, System.Windows.Media.Color color, string viewModelName)
        {
            var part = new AutomaticInroadDisplay
            {
                Color = color
            };
            // The MultiBinding passes the sub-view-model's IsVisible and the view model's
            // StopVisible to the converter together; how they combine depends on
            // BoolToVisibilityConverter.
            var visibilityBinding = new MultiBinding
            {
                Converter = visibilityConverter
            };
            visibilityBinding.Bindings.Add(new Binding
            {
                Source = viewModel,
                Path = new System.Windows.PropertyPath(viewModelName + ".IsVisible")
            });
            visibilityBinding.Bindings.Add(new Binding
            {
                Source = viewModel,
                Path = new System.Windows.PropertyPath(nameof(IExerciseViewModel.StopVisible))
            });
            part.ApplyBindings(new Dictionary<string, BindingBase>
            {
                {
                    nameof(AutomaticInroadDisplay.Point), new Binding
                    {
                        Source = viewModel,
                        Path = new System.Windows.PropertyPath($"{viewModelName}.Point")
                    }
                },
                {
                    nameof(AutomaticInroadDisplay.Label), new Binding
                    {
                        Source = viewModel,
                        Path = new System.Windows.PropertyPath(viewModelName + ".DisplayedMax")
                    }
                },
                {
                    nameof(AutomaticInroadDisplay.Visibility), visibilityBinding
                }
            });
            return part;
        }

        /// <summary>
        /// Same shape as BuildMaxHighlights, but creates a PeakRfdHighlights: visibility comes from
        /// the named GraphParams flag and points from ExerciseMetrics.TimeSpanData.
        /// </summary>
        private static PeakRfdHighlights BuildPeakRfdHighlights(IExerciseViewModel viewModel, BoolToVisibilityConverter visibilityConverter, Direction direction, System.Windows.Media.Color color, string visiblePropertyName)
        {
            var part = new PeakRfdHighlights
            {
                Direction = direction,
                Color = color
            };
            part.ApplyBindings(new Dictionary<string, BindingBase>
            {
                {
                    nameof(PeakRfdHighlights.Visibility), new Binding
                    {
                        Source = viewModel.GraphParams,
                        Path = new System.Windows.PropertyPath(visiblePropertyName),
                        Converter = visibilityConverter
                    }
                },
                {
                    nameof(PeakRfdHighlights.DataPoints), new Binding
                    {
                        Source = viewModel.ExerciseMetrics,
                        Path = new System.Windows.PropertyPath(nameof(IExerciseMetrics.TimeSpanData))
                    }
                }
            });
            return part;
        }

        /// <summary>
        /// Creates a MaxHighlights part for one direction and color; its data comes from
        /// ExerciseMetrics.TimeSpanData and its visibility from the GraphParams flag named in
        /// visiblePropertyName.
        /// </summary>
        private static MaxHighlights BuildMaxHighlights(IExerciseViewModel viewModel, BoolToVisibilityConverter visibilityConverter, Direction direction, System.Windows.Media.Color color, string visiblePropertyName)
        {
            var part = new MaxHighlights
            {
                Direction = direction,
                Color = color
            };
            // Both sources are the GraphParams and ExerciseMetrics objects held at build time, not
            // paths from the view model, so replacing either property on the view model later
            // leaves these bindings on the old objects.
            part.ApplyBindings(new Dictionary<string, BindingBase>
            {
                {
                    nameof(MaxHighlights.Visibility), new Binding
                    {
                        Source = viewModel.GraphParams,
                        Path = new System.Windows.PropertyPath(visiblePropertyName),
                        Converter = visibilityConverter
                    }
                },
                {
                    nameof(MaxHighlights.DataPoints), new Binding
                    {
                        Source = viewModel.ExerciseMetrics,
                        Path = new System.Windows.PropertyPath(nameof(IExerciseMetrics.TimeSpanData))
                    }
                }
            });
            return part;
        }

        /// <summary>
        /// Draws OutputGraphPoints at thickness 4 with the stroke color bound to the protocol's
        /// ComputedHelperValueBackgroundColor. The line color therefore follows that property, e.g.
        /// the goal background that CountdownProtocol sets while output is still zero.
        /// </summary>
        private static ConcentricEccentricGraphLine BuildRegularOutputLine(IExerciseViewModel viewModel, ProtocolBase protocol)
        {
            var part = new ConcentricEccentricGraphLine
            {
                StrokeThickness = 4
            };
            var dictionary = new Dictionary<string, BindingBase>
            {
                {
                    nameof(ConcentricEccentricGraphLine.DataPoints), new Binding
                    {
                        Source = viewModel,
                        Path = new System.Windows.PropertyPath(nameof(IExerciseViewModel.OutputGraphPoints))
                    }
                },
                {
                    nameof(ConcentricEccentricGraphLine.StrokeColor), new Binding
                    {
                        Source = protocol,
                        Path = new System.Windows.PropertyPath(nameof(ProtocolBase.ComputedHelperValueBackgroundColor))
                    }
                }
            };
            part.ApplyBindings(dictionary);
            return part;
        }

        /// <summary>
        /// Both branches bind the same force data. With a motor controller the line also gets the
        /// concentric color as a secondary color with UseSecondaryColor on; otherwise it is drawn
        /// in the eccentric color alone.
        /// </summary>
        private static ConcentricEccentricGraphLine BuildRegularForceLine(IExerciseViewModel viewModel, bool motorControllerEnabled)
        {
            ConcentricEccentricGraphLine part;
            Dictionary<string, BindingBase> dictionary;
            if (motorControllerEnabled)
            {
                part = new ConcentricEccentricGraphLine
                {
                    StrokeColor = GalrozaColors.Eccentric,
                    StrokeThickness = 3,
                    SecondaryStrokeColor = GalrozaColors.Concentric,
                    UseSecondaryColor = true
                };
                dictionary = new Dictionary<string, BindingBase>
                {
                    {
                        nameof(ConcentricEccentricGraphLine.DataPoints), new Binding
                        {
                            Source = viewModel.ExerciseMetrics,
                            Path = new System.Windows.PropertyPath(nameof(IExerciseMetrics.TimeSpanData))
                        }
                    }
                };
            }
            else
            {
                part = new ConcentricEccentricGraphLine
                {
                    StrokeColor = GalrozaColors.Eccentric,
                    StrokeThickness = 3,
                    UseSecondaryColor = false
                };
                dictionary = new Dictionary<string, BindingBase>
                {
                    {
                        nameof(ConcentricEccentricGraphLine.DataPoints), new Binding
                        {
                            Source = viewModel.ExerciseMetrics,
                            Path = new System.Windows.PropertyPath(nameof(IExerciseMetrics.TimeSpanData))
                        }
                    }
                };
            }

            part.ApplyBindings(dictionary);
            return part;
        }
        /// <summary>
        /// dataPointsPath names a collection on the view model itself, such as GhostCarForcePoints
        /// or GhostCarOutputPoints.
        /// </summary>
        private static ConcentricEccentricGraphLine BuildGhostCarLine(IExerciseViewModel viewModel, System.Windows.Media.Color strokeColor, string dataPointsPath)
        {
            var part = new ConcentricEccentricGraphLine
            {
                StrokeColor = strokeColor,
                StrokeThickness = 3
            };
            var dictionary = new Dictionary<string, BindingBase>
            {
                {
                    nameof(ConcentricEccentricGraphLine.DataPoints), new Binding
                    {
                        Source = viewModel,
                        Path = new System.Windows.PropertyPath(dataPointsPath)
                    }
                }
            };
            part.ApplyBindings(dictionary);
            return part;
        }

        /// <summary>
        /// Collapsed, unlike Hidden, removes the element from layout when the bound value is false.
        /// </summary>
        private static BoolToVisibilityConverter BuildBoolToVisibilityConverter()
        {
            return new BoolToVisibilityConverter
            {
                TrueValue = System.Windows.Visibility.Visible,
                FalseValue = System.Windows.Visibility.Collapsed
            };
        }
    }
}
